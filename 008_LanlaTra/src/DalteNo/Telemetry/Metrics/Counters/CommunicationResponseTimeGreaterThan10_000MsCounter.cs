namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationResponseTimeGreaterThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeGreaterThan10_000Ms";
    }
}
