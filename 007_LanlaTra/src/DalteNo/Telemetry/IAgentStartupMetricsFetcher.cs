using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// An interface to represent an object that fetches Startup metrics from the
    /// <see cref="Sensors.Bootstrapper"/>.
    /// </summary>
    public interface IAgentStartupMetricsFetcher
    {
        /// <summary>
        /// Returns the metrics to us from the named pipe message.
        /// </summary>
        AgentStartupTimings FetchMetrics();
    }
}
