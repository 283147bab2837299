/*
 * Writes team server request logging to the main agent log with an "AzureTeamServerLog - " prefix.
 * Expected responses are flagged for logging only when the configured level is ordered at or above
 * Debug. Unexpected responses are always flagged, and both errors and unexpected responses are
 * written at error level.
 */
using DalteNo.Utilities;
using Telrario.TeamServer.Logs;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using NordaRel.Logs;

namespace ZalriDex
{
    public class WriteTeamServerRequestLogToNormalLog : ITeamServerRequestLog
    {
        public bool ShouldLogExpectedResponses { get; private set; }

        public bool ShouldLogUnexpectedResponses { get; private set; }

        public WriteTeamServerRequestLogToNormalLog(DalteNo.CommonConfig.Config config)
        {
            var logLevel = Logging.ParseLogLevel(config.GetStringValue("agent.logger.level", null, null));
            ShouldLogExpectedResponses = logLevel >= LoggingLevel.Debug;
            ShouldLogUnexpectedResponses = true;
        }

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
            Logging.LogError("AzureTeamServerLog - " + logMessage);
        }

        /// <summary>
        /// Repeats the constructor's rule for a new config. The method is internal and the class
        /// does not implement IHandleConfigChange, so LocalMessageClient.ChangeConfig does not
        /// reach it; only direct calls do.
        /// </summary>
        internal void ChangeConfig(DalteNo.CommonConfig.Config config)
        {
            var logLevel = Logging.ParseLogLevel(config.GetStringValue("agent.logger.level", null, null));
            ShouldLogExpectedResponses = logLevel >= LoggingLevel.Debug;
            ShouldLogUnexpectedResponses = true;
        }
    }
}
