namespace DalteNo.Telemetry.Metrics
{
    public interface ICommunicationMetricTracker
    {
        IRequestMetricContext StartRequest();
        void StopRequest(IRequestMetricContext context);
    }
}
