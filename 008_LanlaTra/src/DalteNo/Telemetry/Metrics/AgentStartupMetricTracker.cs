using NLog;
using DalteNo.Logs;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Metrics
{
    public class AgentStartupMetricTracker : IAgentStartupMetricTracker
    {
        private readonly ProfilerInitializationCounter _profilerInitializationCounter;
        private readonly SensorInitializationCounter _sensorInitializationCounter;
        private readonly FirstRequestCounter _firstRequestCounter;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AgentStartupMetricTracker));

        public AgentStartupMetricTracker(ProfilerInitializationCounter profilerInitializationCounter, SensorInitializationCounter sensorInitializationCounter, FirstRequestCounter firstRequestCounter)
        {
            _profilerInitializationCounter = profilerInitializationCounter;
            _sensorInitializationCounter = sensorInitializationCounter;
            _firstRequestCounter = firstRequestCounter;
        }

        public void UpdateMetrics(AgentStartupTimings metrics)
        {
            if (metrics == null)
            {
                Logger.Debug("AgentStartupTimings are null, unable to create metrics");
                return;
            }

            if (metrics.ValidProfilerStartupTime)
            {
                _profilerInitializationCounter.Set(metrics.ProfilerStartupTime);
            }
            if (metrics.ValidSensorInitializationTime)
            {
                _sensorInitializationCounter.Set(metrics.SensorInitializationTime);
            }
            if (metrics.ValidFirstRequestTime)
            {
                _firstRequestCounter.Set(metrics.FirstRequestTime);
            }
        }
    }
}
