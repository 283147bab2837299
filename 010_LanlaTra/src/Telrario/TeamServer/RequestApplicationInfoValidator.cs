using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Simple violations detection and logging.
    /// </summary>
    public class RequestApplicationInfoValidator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RequestApplicationInfoValidator));
        
        /// <summary>
        /// Runs checks against an ApplicationInfo object and logs any detected violations. 
        /// </summary>
        /// <param name="appInfo">The ApplicationInfo object to check.</param>
        /// <returns>True if no violations were detected.</returns>
        public bool ValidateAndLog(SensorsApplicationInfo appInfo)
        {
            // Both values must be non-blank to count as a violation; a null, empty or
            // whitespace-only value on either side accepts the configuration. Assumes appInfo
            // itself is not null.
            if (string.IsNullOrWhiteSpace(appInfo.SessionId) ||
                string.IsNullOrWhiteSpace(appInfo.SessionMetadata))
                return true;

            // The message includes both values and the physical path so the conflicting settings
            // can be located.
            Logger.Error($"Invalid configuration detected for application {appInfo.PhysicalPath}, both session_id [{appInfo.SessionId}] and session_metadata [{appInfo.SessionMetadata}] contain non-empty values. This is not supported. Application will not be analyzed.");
            // False means the application is skipped for analysis.
            return false;
        }
    }
}
