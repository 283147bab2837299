/*
 * Turns one observed request on a route into a SendObservedRoute command and enqueues it on the
 * TeamServer service. Server name, path and type, plus application name and virtual path, come
 * from the sensors environment and are read once in the constructor. The agent language is asked
 * of the language utility on each call. Event sources become name and upper-case type-string pairs
 * before the command is built.
 */
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using static Telrario.TeamServer.Services.Commands.SendObservedRoute;
using NLog;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class ObservedRouteReporter : IObservedRouteReporter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ObservedRouteReporter");
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly ITeamServerService _teamServerService;

        public ObservedRouteReporter(IAgentLangUtil agentLangUtil, ITeamServerService teamServerService, ISensorsEnvironment sensorsEnvironment)
        {
            _agentLangUtil = agentLangUtil;
            _teamServerService = teamServerService;
            // The field holds whatever ServerInfo and AppInfo returned at construction, so
            // replacing them on the environment later does not reach this reporter.
            _serverInfo = sensorsEnvironment.ServerInfo;
            _appInfo = sensorsEnvironment.AppInfo;
        }

        /// <summary>
        /// Enqueues a single observed route coverage for Team Server.
        /// </summary>
        public void RecordRouteCoverageEvent(
            string validCoverageUri,
            string routeSignature,
            string method,
            string sessionId,
            List<EventSourceDTO> eventSources)
        {
            // A null eventSources list yields an empty source list in the command rather than
            // null.
            var sources = new List<Source>();

            if (eventSources != null)
            {
                // Removes nulls from the caller's own list, so the caller sees that list shortened
                // after the call.
                eventSources.RemoveAll(s => s == null);
                // Each source keeps its name and gets its type from GetTypeString; for example, a
                // Header source named "X-Id" becomes ("X-Id", "HEADER").
                sources = eventSources.Select(x => new Source(x.SourceName, GetTypeString(x.SourceType))).ToList();
            }

            // The arguments are positional and mostly strings, so swapping two of them would still
            // compile but put values in the wrong command fields.
            var payload = new Telrario.TeamServer.Services.Commands.SendObservedRoute.Command(
                _serverInfo.ServerName,
                _serverInfo.ServerPath,
                _serverInfo.ServerType,
                _agentLangUtil.GetAgentLanguage(),
                _appInfo.AppName,
                _appInfo.VirtualPath,
                sessionId,
                sources,
                routeSignature,
                method,
                validCoverageUri);

            _teamServerService.EnqueueCommand(payload);
            // Logging follows the enqueue, and the payload is serialised only when Debug is
            // enabled for this logger.
            Logger.Debug(() => $"Coverage - Observed route: {JsonUtil.SerializeObjectSafelyForLogging(payload)}");
        }

        private static string GetTypeString(EventSourceType type)
        {
            // Maps each listed enum value to its upper snake-case name; for example,
            // RabbitMqMessage becomes "RABBITMQ_MESSAGE". Any value not listed here, including
            // enum members added later, becomes "OTHER".
            return type switch
            {
                EventSourceType.Body => "BODY",
                EventSourceType.CanaryDatabase => "CANARY_DATABASE",
                EventSourceType.Cookie => "COOKIE",
                EventSourceType.CookieKey => "COOKIE_KEY",
                EventSourceType.Header => "HEADER",
                EventSourceType.HeaderKey => "HEADER_KEY",
                EventSourceType.JmsMessage => "JMS_MESSAGE",
                EventSourceType.JwsMessage => "JWS_MESSAGE",
                EventSourceType.MatrixParameter => "MATRIX_PARAMETER",
                EventSourceType.Multipart => "MULTIPART",
                EventSourceType.MultipartContentData => "MULTIPART_CONTENT_DATA",
                EventSourceType.MultipartFileName => "MULTIPART_FILE_NAME",
                EventSourceType.MultipartFormData => "MULTIPART_FORM_DATA",
                EventSourceType.MultipartHeader => "MULTIPART_HEADER",
                EventSourceType.MultipartHeaderKey => "MULTIPART_HEADER_KEY",
                EventSourceType.MultipartParameter => "MULTIPART_PARAMETER",
                EventSourceType.MultipartParameterKey => "MULTIPART_PARAMETER_KEY",
                EventSourceType.MultipartPartName => "MULTIPART_PART_NAME",
                EventSourceType.Parameter => "PARAMETER",
                EventSourceType.ParameterKey => "PARAMETER_KEY",
                EventSourceType.PathParameter => "PATH_PARAMETER",
                EventSourceType.Querystring => "QUERYSTRING",
                EventSourceType.RabbitMqMessage => "RABBITMQ_MESSAGE",
                EventSourceType.RmiMessage => "RMI_MESSAGE",
                EventSourceType.RpcMessage => "RPC_MESSAGE",
                EventSourceType.ServerVariable => "SERVER_VARIABLE",
                EventSourceType.SessionId => "SESSION_ID",
                EventSourceType.Socket => "SOCKET",
                EventSourceType.TaintedDatabase => "TAINTED_DATABASE",
                EventSourceType.Uri => "URI",
                EventSourceType.WebserviceBody => "WEBSERVICE_BODY",
                EventSourceType.WebserviceHeader => "WEBSERVICE_HEADER",
                EventSourceType.Websocket => "WEBSOCKET",
                EventSourceType.BrokerMessage => "BROKER_MESSAGE",
                _ => "OTHER",
            };
        }
    }
}
