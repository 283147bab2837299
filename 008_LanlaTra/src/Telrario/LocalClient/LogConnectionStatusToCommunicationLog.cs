/*
 * Reports team server connection events to the shared communication log: request errors are
 * written at debug level, while connects and disconnects are written at info level together with
 * the response code and error text.
 */
using DalteNo.Logs;
using Telrario.TeamServer;
using NLog;

namespace Telrario.LocalClient
{
    public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
    {
        /// <summary>
        /// Static, so every instance writes through the same logger named for the communication
        /// log.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        public void RequestError(string errorMessage)
        {
            Logger.Debug(() => $"Telrario request error: {errorMessage}");
        }

        public void TeamServerConnected()
        {
            Logger.Info(() => $"Telrario connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logger.Info(() => $"Telrario disconnected {responseCode}: {errorMessage}");
        }
    }
}
