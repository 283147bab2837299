/*
 * An int-valued metric counter whose reported name is communicationCountResponseTimeLessThan100Ms.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationResponseTimeLessThan100MsCounter : IntMetricCounter
	{
		public override string Name => "communicationCountResponseTimeLessThan100Ms";
	}
}
