namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationServerErrorCounter : IntMetricCounter
    {
        public override string Name => "communicationServerErrorCount";
    }
}
