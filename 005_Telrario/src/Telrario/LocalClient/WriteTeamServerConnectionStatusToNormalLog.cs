using Telrario.TeamServer.Logs;
using NLog;

using DalteNo.Logs;

namespace Telrario.LocalClient
{
    /// <summary>
    /// For all TeamServer client code, put connectivity messages in the main log, NOT in the tsrequest log
    /// </summary>
    public class WriteTeamServerConnectionStatusToNormalLog : ITeamServerConnectionStatus
    {
        /// <summary>
        /// Request errors are logged at debug level only, while connect and disconnect are logged
        /// at info level.
        /// </summary>
        public void RequestError(string errorMessage)
        {
            Logging.LogDebug(() => "TeamServer request error: " + errorMessage);
        }

        public void TeamServerConnected()
        {
            Logging.LogInfo(() => "TeamServer connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            // The response code comes before the message, for example "TeamServer disconnected
            // 401: Unauthorized".
            Logging.LogInfo(() => "TeamServer disconnected " + responseCode + ": " + errorMessage);
        }
    }
}
