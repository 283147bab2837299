/*
 * An int-valued metric counter whose reported name is communicationRequestCount.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationRequestCounter : IntMetricCounter
	{
		public override string Name => "communicationRequestCount";
	}
}
