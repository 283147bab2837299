/*
 * Implements the connection-status callbacks by writing each event to the shared Logging output.
 * Pauses, permanent failures, connects and disconnects are logged at info level, with the pause
 * length in milliseconds and the disconnect response code included.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using NordaRel;
using Telrario.TeamServer.Logs;

namespace EvraRel.Azure
{
    public class AzureTeamServerConnectionStatus : ITeamServerConnectionStatus
    {
        public void ConnectionPaused(string pauseMessage, int durationMs)
        {
            Logging.LogInfo($"TeamServer connection paused for the next {durationMs} ms: {pauseMessage}");
        }

        public void ConnectionPermanentlyFailed(string errorMessage)
        {
            Logging.LogInfo($"TeamServer connection permanently failed: {errorMessage}");
        }

        public void RequestError(string errorMessage)
        {
            // Request errors are the one event here logged at debug rather than info level.
            Logging.LogDebug($"TeamServer request error: {errorMessage}");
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
