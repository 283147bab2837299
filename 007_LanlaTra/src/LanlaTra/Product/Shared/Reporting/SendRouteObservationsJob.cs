/*
 * While both assess and route coverage are enabled, each run reads the routes held by the observed
 * route cache and enqueues one command per route on the team server service. Each command carries
 * the server and application identity, the agent language and the endorsed session id, together
 * with that route's sources, signature, method and coverage URI. The run interval starts at 15
 * seconds and lengthens on each enabled run until it reaches 60. The enabled flag is computed at
 * construction and recomputed on relevant config changes, and Dispose detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Serialization;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using static Telrario.TeamServer.Services.Commands.SendObservedRoute;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendRouteObservationsJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendRouteObservationsJob");

        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;
        private readonly IObservedRouteCache _routeCache;
        private bool _enabled;

        /// <summary>
        /// The setter is private because Process lengthens the interval; disabled runs return
        /// before that step, so only enabled runs lengthen it.
        /// </summary>
        public TimeSpan Interval { get; private set; } = TimeSpan.FromSeconds(15);
        public string Name { get; } = "SendRouteObservationsJob";

        public SendRouteObservationsJob(IConfiguration config,
                                        ITeamServerService teamServerService,
                                        ISensorsEnvironment sensorsEnvironment,
                                        IAgentLangUtil agentLangUtil,
                                        IObservedRouteCache routeCache)
        {
            _config = config;
            _teamServerService = teamServerService;
            _appInfo = sensorsEnvironment.AppInfo;
            _serverInfo = sensorsEnvironment.ServerInfo;
            _agentLangUtil = agentLangUtil;
            _routeCache = routeCache;
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable",
                                     "agent.route_coverage.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Both keys must be true; turning off either one stops all route reporting, including
            // the interval growth.
            _enabled = _config.GetBoolValue("assess.enable") &&
                       _config.GetBoolValue("agent.route_coverage.enable");
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return Task.CompletedTask;
            }

            // Back off the interval up to one minute
            if (Interval.TotalSeconds < 60)
            {
                Interval = Interval.Add(TimeSpan.FromSeconds(15));
            }

            List<ObservedRouteCacheItem> unreportedRoutes = _routeCache.GetCachedRoutes();

            // A null list makes the comparison null, which counts as false, so both a null and an
            // empty result skip logging and enqueueing.
            if (unreportedRoutes?.Count > 0)
            {
                // The full list is serialized only inside the delegate, so that cost is paid only
                // if the logger invokes it.
                Logger.Debug(() => $"Sending route observations: {JsonUtil.SerializeObjectSafelyForLogging(unreportedRoutes)}");

                foreach (ObservedRouteCacheItem routeCacheItem in unreportedRoutes)
                {
                    // One command per cache item; the per-route values come after the same server
                    // and application fields that the heartbeat job sends.
                    var requestCommand = new Command(_serverInfo.ServerName,
                                                     _serverInfo.ServerPath,
                                                     _serverInfo.ServerType,
                                                     _agentLangUtil.GetAgentLanguage(),
                                                     _appInfo.AppName,
                                                     _appInfo.VirtualPath,
                                                     _appInfo.EndorsedSessionId,
                                                     routeCacheItem.EventSources,
                                                     routeCacheItem.RouteSignature,
                                                     routeCacheItem.Method,
                                                     routeCacheItem.ValidCoverageUri);
                    _teamServerService.EnqueueCommand(requestCommand);
                }
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
