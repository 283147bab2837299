/*
 * Turns connection status callbacks into log lines on the shared communication logger: request
 * errors at Debug level, connects and disconnects at Info.
 */
using DalteNo.Logs;
using Telrario.TeamServer;
using Telrario.TeamServer.Logs;
using NLog;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Watches Connection status events and writes to the log appropriately.
    /// </summary>
    public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        public void RequestError(string errorMessage)
        {
            // The lambda overload defers building the message text until the logger finds the
            // level enabled.
            Logger.Debug(() => "||            Telrario request error: " + errorMessage);
        }

        public void TeamServerConnected()
        {
            Logger.Info(() => "||            Telrario connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logger.Info(() => $"||            Telrario disconnected {responseCode}: {errorMessage}");
        }
    }
}
