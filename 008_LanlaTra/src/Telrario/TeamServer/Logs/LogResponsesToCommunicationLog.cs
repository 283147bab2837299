/*
 * Sends team-server response and error messages to one shared NLog logger, expected responses at
 * Debug and unexpected responses and errors at Error.
 */
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Logs
{
    public class LogResponsesToCommunicationLog : ITeamServerRequestLog
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WellKnown.Communication");

        /// <summary>
        /// Tied to the logger's Debug level, which is the level LogExpectedResponse writes at.
        /// </summary>
        public bool ShouldLogExpectedResponses => Logger.IsDebugEnabled;

        public bool ShouldLogUnexpectedResponses => true;

        public void LogError(string logMessage)
        {
            Logger.Error(logMessage);
        }

        public void LogExpectedResponse(string logMessage)
        {
            Logger.Debug(logMessage);
        }

        public void LogUnexpectedResponse(string logMessage)
        {
            Logger.Error(logMessage);
        }
    }
}
