namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationRequestCounter : IntMetricCounter
    {
        public override string Name => "communicationRequestCount";
    }
}
