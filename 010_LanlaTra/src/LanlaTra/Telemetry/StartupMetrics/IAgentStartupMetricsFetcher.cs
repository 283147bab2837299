/*
 * Fetches the agent's startup timing metrics.
 */
using DalteNo.Telemetry.Models;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public interface IAgentStartupMetricsFetcher
    {
        AgentStartupTimings FetchMetrics();
    }
}
