/*
 * Writes TeamServer request and response messages to the dedicated WellKnown.Communication logger,
 * but only on runtimes that need it.
 */
using System.Runtime.Remoting.Messaging;
using DalteNo.Logs;
using DalteNo.PropertyProviders;
using DalteNo.Utilities;
using Telrario.TeamServer4.Logs;
using NLog;

namespace Telrario.LocalClient
{
    public class WriteTeamServerRequestLogToSeparateFile : ITeamServerRequestLog
    {
        private readonly bool ShouldLogApiTraffic;

        private static readonly ILogger logger = NLogManager.CreateLogger("WellKnown.Communication");

        /// <summary>
        /// Depends only on the debug level, not on ShouldLogApiTraffic.
        /// </summary>
        public bool ShouldLogExpectedResponses => logger.IsDebugEnabled;
        public bool ShouldLogUnexpectedResponses => true;

        public WriteTeamServerRequestLogToSeparateFile(IRuntimeUtil runtimeUtil)
        {
            // Exactly the opposite of LogCleanupJob's skip condition: on the IIS-only,
            // non-NetCore, non-Azure runtime both this logging and local log cleanup are turned
            // off.
            ShouldLogApiTraffic = runtimeUtil.AzureEnvironment || runtimeUtil.NetCore || !runtimeUtil.IisOnly;
        }

        public void LogError(string logMessage)
        {
            if (ShouldLogApiTraffic)
            {
                logger.Error(logMessage);
            }
        }

        public void LogExpectedResponse(string logMessage)
        {
            if (ShouldLogApiTraffic)
            {
                logger.Debug(logMessage);
            }
        }

        /// <summary>
        /// Unexpected responses are written at error level, so they show even when debug logging is
        /// off.
        /// </summary>
        public void LogUnexpectedResponse(string logMessage)
        {
            if (ShouldLogApiTraffic)
            {
                logger.Error(logMessage);
            }
        }
    }
}
