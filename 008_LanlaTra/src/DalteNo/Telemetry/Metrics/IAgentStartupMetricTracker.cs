using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Metrics
{
    public interface IAgentStartupMetricTracker
    {
        void UpdateMetrics(AgentStartupTimings metrics);
    }
}
