using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Metrics.Counters.Implementations
{
    /// <summary>
    /// Represents an object that tracks the agent startup time in sections.
    /// </summary>
    public interface IAgentStartupMetricTracker
    {
        /// <summary>
        /// Updates the metrics held within this prior to refreshing
        /// </summary>
        void UpdateMetrics(AgentStartupTimings metrics);
    }
}
