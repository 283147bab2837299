/*
 * Turns one observed route hit into a cache entry and hands it to the injected route cache. Event
 * sources are mapped to Source objects pairing each name with an upper snake-case type string.
 * They are then wrapped with the coverage URI, route signature and HTTP method in an
 * ObservedRouteCacheItem. The cache's boolean answer decides the log level: Debug when the item
 * was newly added, Trace when it was already present. Apart from the cache reference, the only
 * state is a static empty source list shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using DalteNo.Logs;
using DalteNo.Serialization;
using static Telrario.TeamServer.Services.Commands.SendObservedRoute;
using NLog;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class ObservedRouteReporter : IObservedRouteReporter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ObservedRouteReporter");
        /// <summary>
        /// Reused for every call that has no event sources, instead of building a new empty list
        /// each time.
        /// </summary>
        private static readonly List<Source> EmptyList = new List<Source>();
        
        /// <summary>
        /// Supplied once through the constructor; every recorded event goes through this cache.
        /// </summary>
        private readonly IObservedRouteCache _routeCache;

        public ObservedRouteReporter(IObservedRouteCache routeCache)
        {
            _routeCache = routeCache;
        }

        /// <summary>
        /// A null or empty eventSources argument yields the shared empty list. Null entries inside
        /// a non-empty list are dropped before mapping, so the resulting list may be shorter than
        /// the input.
        /// </summary>
        public void RecordRouteCoverageEvent(string validCoverageUri, string routeSignature, string method, string sessionId, List<EventSourceDTO> eventSources)
        {
            // For example, a source with SourceName "id" and SourceType Querystring becomes
            // Source("id", "QUERYSTRING").
            var sources =
                eventSources != null && eventSources.Count != 0
                    ? eventSources
                        .Where(s => s != null)
                        .Select(x => new Source(x.SourceName, GetTypeString(x.SourceType)))
                        .ToList()
                    : EmptyList;

            var cacheItem = new ObservedRouteCacheItem(validCoverageUri, routeSignature, method, sources);
            
            // A true result means the item was new to the cache. A false result means an equal
            // entry was already cached, so only a Trace message is written.
            if (_routeCache.AddRouteToCache(cacheItem))
            {
                Logger.Debug(() => "Coverage - Observed route, added to cache: " +
                                    JsonUtil.SerializeObjectSafelyForLogging(cacheItem));
            }
            else
            {
                Logger.Trace(() => "Coverage - Observed route, already in cache: " +
                                  JsonUtil.SerializeObjectSafelyForLogging(cacheItem));
            }
        }
        
        /// <summary>
        /// Maps each listed EventSourceType member to its upper snake-case name. Any value without
        /// a case falls through to "OTHER", including members added to the enum later.
        /// </summary>
        private static string GetTypeString(EventSourceType type)
        {
            switch (type)
            {
                case EventSourceType.Body: return "BODY";
                case EventSourceType.CanaryDatabase: return "CANARY_DATABASE";
                case EventSourceType.Cookie: return "COOKIE";
                case EventSourceType.CookieKey: return "COOKIE_KEY";
                case EventSourceType.Header: return "HEADER";
                case EventSourceType.HeaderKey: return "HEADER_KEY";
                case EventSourceType.JmsMessage: return "JMS_MESSAGE";
                case EventSourceType.JwsMessage: return "JWS_MESSAGE";
                case EventSourceType.MatrixParameter: return "MATRIX_PARAMETER";
                case EventSourceType.Multipart: return "MULTIPART";
                case EventSourceType.MultipartContentData: return "MULTIPART_CONTENT_DATA";
                case EventSourceType.MultipartFileName: return "MULTIPART_FILE_NAME";
                case EventSourceType.MultipartFormData: return "MULTIPART_FORM_DATA";
                case EventSourceType.MultipartHeader: return "MULTIPART_HEADER";
                case EventSourceType.MultipartHeaderKey: return "MULTIPART_HEADER_KEY";
                case EventSourceType.MultipartParameter: return "MULTIPART_PARAMETER";
                case EventSourceType.MultipartParameterKey: return "MULTIPART_PARAMETER_KEY";
                case EventSourceType.MultipartPartName: return "MULTIPART_PART_NAME";
                case EventSourceType.Parameter: return "PARAMETER";
                case EventSourceType.ParameterKey: return "PARAMETER_KEY";
                case EventSourceType.PathParameter: return "PATH_PARAMETER";
                case EventSourceType.Querystring: return "QUERYSTRING";
                case EventSourceType.RabbitMqMessage: return "RABBITMQ_MESSAGE";
                case EventSourceType.RmiMessage: return "RMI_MESSAGE";
                case EventSourceType.RpcMessage: return "RPC_MESSAGE";
                case EventSourceType.ServerVariable: return "SERVER_VARIABLE";
                case EventSourceType.SessionId: return "SESSION_ID";
                case EventSourceType.Socket: return "SOCKET";
                case EventSourceType.TaintedDatabase: return "TAINTED_DATABASE";
                case EventSourceType.Uri: return "URI";
                case EventSourceType.WebserviceBody: return "WEBSERVICE_BODY";
                case EventSourceType.WebserviceHeader: return "WEBSERVICE_HEADER";
                case EventSourceType.Websocket: return "WEBSOCKET";
                case EventSourceType.BrokerMessage: return "BROKER_MESSAGE";
            }
            return "OTHER";
        }
    }
}
