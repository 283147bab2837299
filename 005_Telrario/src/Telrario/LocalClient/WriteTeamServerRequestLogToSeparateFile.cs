/*
 * Sends TeamServer request traffic to the dedicated "WellKnown.Communication" NLog logger. Every
 * log method first checks an enabled flag that is computed once in the constructor.
 */
using Telrario.TeamServer.Logs;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace Telrario.LocalClient
{
    public class WriteTeamServerRequestLogToSeparateFile : ITeamServerRequestLog
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        private readonly bool _enabled;

        /// <summary>
        /// Callers can skip building expected-response messages unless debug logging is on for this
        /// logger.
        /// </summary>
        public bool ShouldLogExpectedResponses => Logger.IsDebugEnabled;

        public bool ShouldLogUnexpectedResponses => true;

        public WriteTeamServerRequestLogToSeparateFile(IRuntimeUtil runtimeUtil)
        {
            var util = runtimeUtil;
            // Example: an IIS-only, non-Azure, non-Core runtime gives false, so every log call
            // returns at once. Any of the three other conditions enables logging.
            _enabled = util.AzureEnvironment || util.NetCore || !util.IisOnly;
        }

        public void LogError(string logMessage)
        {
            if (!_enabled) { return; }
            Logger.Error(logMessage);
        }

        public void LogExpectedResponse(string logMessage)
        {
            if (!_enabled) { return; }
            Logger.Debug(logMessage);
        }

        public void LogUnexpectedResponse(string logMessage)
        {
            if (!_enabled) { return; }
            Logger.Error(logMessage);
        }
    }
}
