/*
 * Writes team server request logging to the logger held by LocalClientTeamServerLogger instead of
 * the main log. Because it implements IHandleConfigChange, LocalMessageClient.ChangeConfig
 * forwards new configs here, and this class passes them on to that logger.
 */
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers.Assess;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using NordaRel.Logs;

namespace ZalriDex
{
    public class WriteTeamServerRequestLogToSeparateFile : ITeamServerRequestLog, IHandleConfigChange
    {
        public bool ShouldLogExpectedResponses { get; private set; }

        public bool ShouldLogUnexpectedResponses { get; private set; }
        private readonly LocalClientTeamServerLogger _localClientTeamServerLogger;

        public WriteTeamServerRequestLogToSeparateFile(DalteNo.CommonConfig.Config config, LocalClientTeamServerLogger localClientTeamServerLogger)
        {
            var logLevel = Logging.ParseLogLevel(config.GetStringValue("agent.logger.level", null, null));
            // The comparison follows the enum's ordering, so any configured level ordered at or
            // above DEBUG turns on expected-response logging; unexpected responses stay on
            // regardless.
            ShouldLogExpectedResponses = logLevel >= LoggingLevel.DEBUG;
            ShouldLogUnexpectedResponses = true;
            _localClientTeamServerLogger = localClientTeamServerLogger;
        }

        public void LogError(string logMessage)
        {
            _localClientTeamServerLogger.Logger.Error(logMessage);
        }

        public void LogExpectedResponse(string logMessage)
        {
            _localClientTeamServerLogger.Logger.Debug(logMessage);
        }

        public void LogUnexpectedResponse(string logMessage)
        {
            _localClientTeamServerLogger.Logger.Error(logMessage);
        }

        /// <summary>
        /// Recomputes both flags with the constructor's rule, then lets the logger apply the same
        /// config.
        /// </summary>
        public void ChangeConfig(DalteNo.CommonConfig.Config config)
        {
            var logLevel = Logging.ParseLogLevel(config.GetStringValue("agent.logger.level", null, null));
            ShouldLogExpectedResponses = logLevel >= LoggingLevel.DEBUG;
            ShouldLogUnexpectedResponses = true;
            _localClientTeamServerLogger.ChangeConfig(config);
        }
    }
}
