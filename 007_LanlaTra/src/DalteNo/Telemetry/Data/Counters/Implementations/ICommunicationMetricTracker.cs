/*
 * StartRequest yields a context that callers later pass back to StopRequest.
 */
namespace DalteNo.Telemetry.Data.Counters.Implementations
{
	public interface ICommunicationMetricTracker
	{
		IRequestMetricContext StartRequest();
		void StopRequest(IRequestMetricContext context);
	}
}
