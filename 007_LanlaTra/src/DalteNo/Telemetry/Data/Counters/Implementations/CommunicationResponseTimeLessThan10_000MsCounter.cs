/*
 * An int-valued metric counter whose reported name is
 * communicationCountResponseTimeLessThan10_000Ms.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationResponseTimeLessThan10_000MsCounter : IntMetricCounter
	{
		public override string Name => "communicationCountResponseTimeLessThan10_000Ms";
	}
}
