namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationExceptionCounter : IntMetricCounter
    {
        public override string Name => "communicationExceptionCount";
    }
}
