/*
 * Sends team server connection events to the main agent log: request errors at debug level, and
 * connect and disconnect at info level, the latter with the response code and message.
 */
using DalteNo.Utilities;
using Telrario.TeamServer.Logs;
using NordaRel;

namespace ZalriDex
{
    public class WriteTeamServerConnectionStatusToNormalLog : ITeamServerConnectionStatus
    {
        public void RequestError(string errorMessage)
        {
            Logging.LogDebug("TeamServer request error: " + errorMessage);
        }

        public void TeamServerConnected()
        {
            Logging.LogInfo("TeamServer connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logging.LogInfo($"TeamServer disconnected {responseCode}: {errorMessage}");
        }
    }
}
