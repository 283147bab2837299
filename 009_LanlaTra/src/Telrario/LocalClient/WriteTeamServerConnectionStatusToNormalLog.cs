/*
 * Reports TeamServer connection events to the general log: request errors at debug level, connects
 * and disconnects at info.
 */
using DalteNo;
using DalteNo.Logs;
using Telrario.TeamServer4;
using NLog;

namespace Telrario.LocalClient {
    public class WriteTeamServerConnectionStatusToNormalLog : ITeamServerConnectionStatus {
        public void RequestError(string errorMessage) {
            // Lambdas defer building the message until the level is enabled.
            Logging.LogDebug(() => "TeamServer request error: " + errorMessage);
        }

        public void TeamServerConnected() {
            Logging.LogInfo(() => "TeamServer connected");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode) {
            Logging.LogInfo(() => string.Format("TeamServer disconnected {0}: {1}", responseCode, errorMessage));
        }
    }
}
