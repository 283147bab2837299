/*
 * Fetches the agent startup timings as one AgentStartupTimings object and takes no input.
 */
using DalteNo.Telemetry.Models;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public interface IAgentStartupMetricsFetcher
    {
        /// <summary>
        /// Returns AgentStartupTimings
        /// </summary>
        AgentStartupTimings FetchMetrics();
    }
}
