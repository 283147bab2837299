namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationResponseTimeLessThan10_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan10_000Ms";
    }
}
