/*
 * Receives AgentStartupTimings through a single UpdateMetrics call, so an implementation can
 * record them as metrics.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Telemetry.Models;
using System.Security.Cryptography.X509Certificates;

namespace DalteNo.Telemetry.Data.Counters.Implementations
{
    public interface IAgentStartupMetricTracker
    {
        void UpdateMetrics(AgentStartupTimings metrics);
    }
}
