/*
 * Reports observed routes to the team server: on each run while enabled, it takes the routes from
 * the injected route cache and enqueues one command per route, carrying server, app, session and
 * route details. The enabled flag needs both assess and route coverage to be on; it is set in the
 * constructor and refreshed when either of those two keys changes. The run interval starts at 15
 * seconds and widens on enabled runs.
 */
using System;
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
using Telrario.TeamServer.Services.Commands.SendObservedRoute;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class SendRouteObservationsJob : IBackgroundJob
	{
		private readonly IConfiguration _config;
		private readonly ITeamServerService _teamServerService;
		private readonly SensorsApplicationInfo _appInfo;
		private readonly IRequestServerInfo _serverInfo;
		private readonly IAgentLangUtil _agentLangUtil;
		private readonly IObservedRouteCache _routeCache;
		private bool _enabled;

		public TimeSpan Interval { get; private set; } = TimeSpan.FromSeconds(15);
		public string Name { get; } = nameof(SendRouteObservationsJob);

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
			if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
			{
				UpdateState();
			}
		}

		private void UpdateState()
		{
			_enabled = _config.GetBoolValue("assess.enable") &&
			           _config.GetBoolValue("agent.route_coverage.enable");
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (_enabled)
			{
				// Each enabled run adds 15 seconds until the interval reaches 60: 15, 30, 45, then
				// 60, after which 60 < 60 fails and it stays fixed. Runs while disabled leave it
				// unchanged.
				if (Interval.TotalSeconds < 60)
				{
					Interval = Interval.Add(TimeSpan.FromSeconds(15));
				}

				var unreportedRoutes = _routeCache.GetCachedRoutes();
				// A null list makes the lifted comparison false, so a null list and an empty one
				// both send nothing.
				if (unreportedRoutes?.Count > 0)
				{
					// Passing a lambda defers serializing the routes to JSON until the logger
					// invokes it.
					Logger.Debug(() =>
					{
						var json = JsonUtil.SerializeObjectSafelyForLogging(unreportedRoutes);
						return $"Sending route observations: {json}";
					});

					foreach (var route in unreportedRoutes)
					{
						var command = new Command(_serverInfo.ServerName,
							_serverInfo.ServerPath,
							_serverInfo.ServerType,
							_agentLangUtil.GetAgentLanguage(),
							_appInfo.AppName,
							_appInfo.VirtualPath,
							_appInfo.EndorsedSessionId,
							route.EventSources,
							route.RouteSignature,
							route.Method,
							route.ValidCoverageUri);

						_teamServerService.EnqueueCommand(command);
					}
				}
			}

			return Task.CompletedTask;
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendRouteObservationsJob));
	}
}
