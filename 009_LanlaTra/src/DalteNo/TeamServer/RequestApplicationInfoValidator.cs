using DalteNo.Logs;
using DalteNo.Utilities;

namespace DalteNo.TeamServer
{
    public class RequestApplicationInfoValidator
    {       
        /// <summary>
        /// If a request has both session_metadata and session_id set, we don't analyze and log an error
        /// </summary>
        /// <param name="appInfo"></param>
        /// <returns></returns>
        public bool ValidateAndLog(IRequestApplicationInfo appInfo)
        {
            // Valid when at most one of the two is set; both empty also passes.
            var isValid = appInfo.SessionId.IsNullOrWhiteSpace() || appInfo.SessionMetadata.IsNullOrWhiteSpace();

            if (!isValid)
            {
                // Both values are written in full so the conflicting configuration can be found
                // from the log.
                Logging.LogError("Invalid configuration detected for application " + appInfo.PhysicalPath + ", both session_id [" + appInfo.SessionId + "] and session_metadata [" + appInfo.SessionMetadata + "] contain non-empty values. This is not supported. Application will not be analyzed.");
            }

            return isValid;
        }       
    }
}
