namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationResponseTimeLessThan1_000MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan1_000Ms";
    }
}
