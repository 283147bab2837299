/*
 * Forwards TeamServer request logs to the shared Logging output, each message carrying a fixed
 * prefix, while the two flags tell callers which responses to report.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using NordaRel;
using Telrario.TeamServer.Logs;

namespace EvraRel.Azure
{
    public class AzureTeamServerRequestLog : ITeamServerRequestLog
    {
        public AzureTeamServerRequestLog()
        {
            // Expected responses are flagged only when the current level is Debug or higher;
            // unexpected ones always are.
            ShouldLogExpectedResponses = Logging.LogLevel >= LoggingLevel.Debug;
            ShouldLogUnexpectedResponses = true;
        }

        /// <summary>
        /// Sets both flags directly, ignoring the current log level.
        /// </summary>
        public AzureTeamServerRequestLog(bool logExpected, bool logUnexpected)
        {
            ShouldLogExpectedResponses = logExpected;
            ShouldLogUnexpectedResponses = logUnexpected;
        }

        public bool ShouldLogExpectedResponses { get; private set; }

        public bool ShouldLogUnexpectedResponses { get; private set; }

        public void LogError(string logMessage)
        {
            Logging.LogError("AzureTeamServerLog - " + logMessage);
        }

        public void LogExpectedResponse(string logMessage)
        {
            Logging.LogDebug("AzureTeamServerLog - " + logMessage);
        }

        public void LogUnexpectedResponse(string logMessage)
        {
            // Unexpected responses use the error level, like LogError.
            Logging.LogError("AzureTeamServerLog - " + logMessage);
        }
    }
}
