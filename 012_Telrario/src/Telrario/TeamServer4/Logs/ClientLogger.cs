/*
 * Records a "TraceFate" metric carrying the request's fate, its application name and the rule id.
 */
using DalteNo.Utilities;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Logs
{
    public class ClientLogger : IClientLogger
    {
        public void LogTraceFate(TeamServerBaseRequest request, string ruleId)
        {
            MetricsUtil.LogMetric("TraceFate", request.Fate, request.Application.AppName, "ruleId", ruleId);
        }
    }
}
