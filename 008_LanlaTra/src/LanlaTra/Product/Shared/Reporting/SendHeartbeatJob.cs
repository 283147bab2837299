/*
 * Enqueues a heartbeat command for the team server every 30 seconds while heartbeats are enabled.
 * The command is built from the environment's server and app info plus the agent language. Whether
 * the job is enabled is cached in _enabled: it is computed once in the constructor and recomputed
 * by the config-change handler, so Process only reads the flag and never queries config itself.
 * Dispose detaches the handler that the constructor attached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands.SendHeartbeat;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class SendHeartbeatJob : IBackgroundJob
	{
		private readonly IConfiguration _config;
		private readonly ITeamServerService _teamServerService;
		private readonly SensorsApplicationInfo _appInfo;
		private readonly IRequestServerInfo _serverInfo;
		private readonly IAgentLangUtil _agentLangUtil;
		private bool _enabled;
		
		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
		public string Name { get; } = nameof(SendHeartbeatJob);

		public SendHeartbeatJob(IConfiguration config, 
			ITeamServerService teamServerService,
			ISensorsEnvironment sensorsEnvironment,
			IAgentLangUtil agentLangUtil)
		{
			_config = config;
			_teamServerService = teamServerService;
			_appInfo = sensorsEnvironment.AppInfo;
			_serverInfo = sensorsEnvironment.ServerInfo;
			_agentLangUtil = agentLangUtil;

			// Computes the flag before subscribing, so the first Process call already sees a valid
			// value.
			UpdateState();
			_config.ConfigChanged += OnConfigChanged;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedContainsAny("assess.enable", "inventory.enable", "protect.enable", "agent.polling.app_activity_ms"))
			{
				UpdateState();
			}
		}

		private void UpdateState()
		{
			var applicationActivityTime = _config.GetIntValue("agent.polling.app_activity_ms");
			// Since && binds tighter than ||, force_heartbeat alone enables the job; otherwise one
			// of assess, protect or inventory must be on and app_activity_ms must exceed 30000, so
			// with assess on, 30000 gives false and 60000 gives true.
			this._enabled = _config.GetBoolValue("agent.dotnet.secret.force_heartbeat") ||
							(_config.GetBoolValue("assess.enable")
							 || _config.GetBoolValue("protect.enable")
							 || _config.GetBoolValue("inventory.enable"))
							&& applicationActivityTime > 30000;
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (_enabled)
			{
				var command = new Command(_serverInfo.ServerName,
					_serverInfo.ServerPath,
					_serverInfo.ServerType,
					_agentLangUtil.GetAgentLanguage(),
					_appInfo.AppName,
					_appInfo.VirtualPath);

				Logger.Debug(() =>
					$"Enqueuing heartbeat message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");

				// Only queues the command and returns at once; Process does not wait for it to be
				// sent.
				_teamServerService.EnqueueCommand(command);
			}

			return Task.CompletedTask;
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendHeartbeatJob));
	}
}
