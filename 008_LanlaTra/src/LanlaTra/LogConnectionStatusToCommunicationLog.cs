/*
 * Reports Team Server connection events to the communication logger. Request errors go at Debug
 * level and connects and disconnects at Info, each message starting with a fixed indentation
 * marker.
 */
using DalteNo.Logs;
using Telrario.TeamServer;
using NLog;

namespace LanlaTra
{
    public class LogConnectionStatusToCommunicationLog : ITeamServerConnectionStatus
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        public void RequestError(string errorMessage)
        {
            Logger.Debug(() => $"||            Telrario request error: {errorMessage}");
        }

        public void TeamServerConnected()
        {
            Logger.Info(() => "||            Telrario connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            // The response code is written before the error message.
            Logger.Info(() => string.Format("||            Telrario disconnected {0}: {1}", responseCode, errorMessage));
        }
    }
}
