/*
 * Copies agent startup timings into three long-valued metrics: profiler initialization, sensor
 * initialization and first request. The tracker gets the three metric instances through its
 * constructor. Each UpdateMetrics call sets only those metrics whose matching validity flag is
 * true. An invalid timing leaves its metric untouched by that call.
 */
using DalteNo.Logs;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Models;
using NLog;
using DalteNo.Telemetry.Data.Counters;

namespace DalteNo.Telemetry.Metrics.Counters
{
    public interface IAgentStartupMetricTracker
    {
        void UpdateMetrics(AgentStartupTimings metrics);
    }

    public class ProfilerInitializationCounter : LongMetricValue
    {
        public override string Name => "profilerInitializationMsecs";
    }

    public class SensorInitializationCounter : LongMetricValue
    {
        public override string Name => "sensorInitializationMsecs";
    }

    public class FirstRequestCounter : LongMetricValue
    {
        public override string Name => "firstRequestMsecs";
    }

    public class AgentStartupMetricTracker : IAgentStartupMetricTracker
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AgentStartupMetricTracker");

        private readonly ProfilerInitializationCounter _profilerInitializationCounter;
        private readonly SensorInitializationCounter _sensorInitializationCounter;
        private readonly FirstRequestCounter _firstRequestCounter;

        public AgentStartupMetricTracker(ProfilerInitializationCounter profilerInitializationCounter,
            SensorInitializationCounter sensorInitializationCounter,
            FirstRequestCounter firstRequestCounter)
        {
            _profilerInitializationCounter = profilerInitializationCounter;
            _sensorInitializationCounter = sensorInitializationCounter;
            _firstRequestCounter = firstRequestCounter;
        }

        public void UpdateMetrics(AgentStartupTimings metrics)
        {
            // A null timings object is logged at debug level and then ignored, so no metric is
            // set.
            if (metrics == null)
            {
                Logger.Debug("AgentStartupTimings are null, unable to create metrics");
                return;
            }
            // Each timing has its own flag check, so one invalid value doesn't stop the others
            // from being set.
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
