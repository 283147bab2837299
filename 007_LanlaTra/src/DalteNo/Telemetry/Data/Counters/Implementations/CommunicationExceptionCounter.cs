/*
 * An int-valued metric counter whose reported name is communicationExceptionCount.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationExceptionCounter : IntMetricCounter
	{
		public override string Name => "communicationExceptionCount";
	}
}
