/*
 * A long-valued metric counter named communicationRequestTotalTimeMs, unlike its int-valued
 * siblings.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public class CommunicationRequestTotalTimeCounter : LongMetricCounter
	{
		public override string Name => "communicationRequestTotalTimeMs";
	}
}
