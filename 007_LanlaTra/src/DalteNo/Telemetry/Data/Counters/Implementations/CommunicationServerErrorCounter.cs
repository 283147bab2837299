/*
 * An int-valued metric counter whose reported name is communicationServerErrorCount.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationServerErrorCounter : IntMetricCounter
	{
		public override string Name => "communicationServerErrorCount";
	}
}
