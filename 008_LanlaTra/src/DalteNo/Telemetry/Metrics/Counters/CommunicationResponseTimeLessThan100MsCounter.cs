namespace DalteNo.Telemetry.Metrics.Counters
{
    public class CommunicationResponseTimeLessThan100MsCounter : IntMetricCounter
    {
        public override string Name => "communicationCountResponseTimeLessThan100Ms";
    }
}
