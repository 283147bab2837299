namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationRequestTotalTimeCounter : LongMetricCounter
    {
        public override string Name => "communicationRequestTotalTimeMs";
    }
}
