/*
 * Implements the TeamServer connection status callbacks by writing each event to the normal log:
 * request errors at debug level, and connects and disconnects at info level.
 */
using System;

using DalteNo.Utilities;

namespace NordaRel.LocalClient {
    public class WriteTeamServerConnectionStatusToNormalLog : ITeamServerConnectionStatus {
        public void RequestError(String errorMessage) {
            Logging.LogDebug("TeamServer request error: " + errorMessage);
        }

        public void TeamServerConnected() {
            Logging.LogInfo("TeamServer connected");
        }

        public void TeamServerDisconnected(String errorMessage, int responseCode) {
            Logging.LogInfo($"TeamServer disconnected {responseCode}: {errorMessage}");
        }
    }
}
