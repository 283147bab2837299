/*
 * Writes team server connection events to the shared communication logger. Request errors go to
 * debug level, while connects and disconnects go to info level.
 */
using DalteNo.Logs;
using Telrario.TeamServer;
using NLog;

namespace LanlaTra.Tray
{
    public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
    {
        private static readonly ILogger Logger =  NLogManager.CreateLogger("WellKnown.Communication");
        public void RequestError(string errorMessage)
        {
            // The lambda lets the logger build the message only when that level is enabled.
            Logger.Debug(() =>  $"||            Telrario request error: {errorMessage}");
        }

        public void TeamServerConnected()
        {
            Logger.Info(() => "||            Telrario connected");
        }

        /// <inheritdoc />
        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logger.Info(() => $"||            Telrario disconnected {responseCode}: {errorMessage}");
        }
    }
}
