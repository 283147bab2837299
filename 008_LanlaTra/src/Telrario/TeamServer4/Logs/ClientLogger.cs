/*
 * Writes one debug log line with a request's fate, its application name and the rule id, using the
 * shared static logger.
 */
using DalteNo.Logs;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Logs
{
    public class ClientLogger : IClientLogger
    {

        public void LogTraceFate(TeamServerBaseRequest request, string ruleId)
        {
            Logging.LogDebug("ClientLogger.LogTraceFate: fate="
                             + request.Fate + ",app=" + request.Application.AppName + ",ruleId=" + ruleId);
        }
    }
}
