/*
 * Contract for recording agent startup timings into metrics.
 */
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    public interface IAgentStartupMetricTracker
    {
        void UpdateMetrics(AgentStartupTimings metrics);
    }
}
