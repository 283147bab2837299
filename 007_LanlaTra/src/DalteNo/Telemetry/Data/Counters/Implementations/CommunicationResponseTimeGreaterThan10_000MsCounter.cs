/*
 * An int-valued metric counter whose reported name is
 * communicationCountResponseTimeGreaterThan10_000Ms.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationResponseTimeGreaterThan10_000MsCounter : IntMetricCounter
	{
		public override string Name => "communicationCountResponseTimeGreaterThan10_000Ms";
	}
}
