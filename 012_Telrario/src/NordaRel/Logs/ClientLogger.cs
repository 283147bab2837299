/*
 * Forwards log writes unchanged to the shared Logging class, and records a request's fate as a
 * TraceFate metric along with its application name and rule id.
 */
using DalteNo.Utilities;
using NordaRel.Requests;
namespace NordaRel.Logs
{
    public class ClientLogger : IClientLogger
    {
        public void Write(LoggingLevel level, string message, params object[] args)
        {
            Logging.Log(level, message, args);
        }

        public void LogTraceFate(TeamServerBaseRequest request, string ruleId)
        {
            // A null request, or one whose Application is null, throws here because both are read
            // directly.
            MetricsUtil.LogMetric("TraceFate",
                request.Fate,
                request.Application.AppName,
                "ruleId", ruleId);
        }
    }
}
