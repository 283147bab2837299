using DalteNo.Logs;
using Telrario.TeamServer;
using Telrario.TeamServer.Logs;
using NLog;

namespace Telrario.LocalClient
{
    /// <summary>
    /// Writes connection status to the "WellKnown.Communication" log. Request errors are logged at
    /// Debug, and connects and disconnects at Info.
    /// </summary>
    public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        public void RequestError(string errorMessage)
        {
            Logger.Debug(() => $"Telrario request error: {errorMessage}");
        }

        public void TeamServerConnected()
        {
            Logger.Info(() => "Telrario connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logger.Info(() => $"Telrario disconnected {responseCode}: {errorMessage}");
        }
    }
}
