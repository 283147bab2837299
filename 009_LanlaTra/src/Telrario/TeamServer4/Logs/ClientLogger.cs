/*
 * Records the fate of a request, together with the ID of the rule that decided it, as a TraceFate
 * metric tagged with the request's application name. The fate goes in the private metric value.
 */
using System.Collections.Concurrent;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Logs
{
    public class ClientLogger : IClientLogger
    {
        public void LogTraceFate(TeamServerBaseRequest request, string ruleId)
        {
            MetricsUtil.LogMetric(metricName: "TraceFate",
                                  privateMetricValue: request.Fate,
                                  appName: request.Application.AppName,
                                  additionalMetricValueName: "ruleId",
                                  additionalMetricValue: ruleId);
        }
    }
}
