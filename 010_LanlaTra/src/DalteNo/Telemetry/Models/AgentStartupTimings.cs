/*
 * Holds three startup timing values, each paired with a boolean flag marking whether that value is
 * valid; the class carries no logic.
 */
namespace DalteNo.Telemetry.Models
{
    public class AgentStartupTimings
    {
        public bool ValidProfilerStartupTime { get; set; }
        public long ProfilerStartupTime { get; set; }
        public bool ValidSensorInitializationTime { get; set; }
        public long SensorInitializationTime { get; set; }
        public bool ValidFirstRequestTime { get; set; }
        public long FirstRequestTime { get; set; }
    }
}
