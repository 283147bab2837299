/*
 * An int-valued metric counter whose reported name is
 * communicationCountResponseTimeLessThan1_000Ms.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationResponseTimeLessThan1_000MsCounter : IntMetricCounter
	{
		public override string Name => "communicationCountResponseTimeLessThan1_000Ms";
	}
}
