namespace DalteNo.Telemetry.Metrics.Counters
{
    public class FirstRequestCounter : LongMetricValue
    {
        public override string Name => "firstRequestMsecs";
    }
}
