using DalteNo.Logs;
using Telrario.TeamServer.Logs;

namespace DalvaRia
{
    public class AzureTeamServerConnectionStatus : ITeamServerConnectionStatus
    {
        /// <summary>
        /// Request errors are logged at debug level, below the info level used for connection
        /// changes.
        /// </summary>
        public void RequestError(string errorMessage)
        {
            Logging.LogDebug($"TeamServer request error: {errorMessage}");
        }

        public void TeamServerConnected()
        {
            Logging.LogInfo("TeamServer connected");
        }

        /// <summary>
        /// The code precedes the message, e.g. 401 and "Unauthorized" give "TeamServer disconnected
        /// 401: Unauthorized".
        /// </summary>
        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            Logging.LogInfo($"TeamServer disconnected {responseCode}: {errorMessage}");
        }
    }
}
