namespace DalteNo.Telemetry.Metrics.Counters
{
    public class ProfilerInitializationCounter : LongMetricValue
    {
        public override string Name => "profilerInitializationMsecs";
    }
}
