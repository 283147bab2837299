namespace DalteNo.Telemetry.Metrics.Counters
{
    public class SensorInitializationCounter : LongMetricValue
    {
        public override string Name => "sensorInitializationMsecs";
    }
}
