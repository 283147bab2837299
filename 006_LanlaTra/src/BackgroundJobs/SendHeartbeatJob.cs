/*
 * Every 30 seconds, queues a heartbeat command to TeamServer with the server name, path and type,
 * the agent language, and the application name and virtual path. Heartbeats go out only while at
 * least one of the assess, protect or inventory features is enabled. The constructor reads that
 * flag, and a config-change handler recomputes it when any of the three keys changes. Dispose
 * removes the handler, so the configuration no longer holds a reference to the job.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands;
using Telrario.TeamServer.Services.Commands.SendHeartbeat;
using NLog;

namespace LanlaTra.BackgroundJobs
{
	/// <summary>
	/// This background job sends server and agent heartbeats to TeamServer.
	/// </summary>
	public class SendHeartbeatJob : IBackgroundJob, IDisposable
	{
		private readonly IConfiguration _config;
		private readonly ITeamServerService _teamServerService;
		private readonly SensorsApplicationInfo _appInfo;
		private readonly IRequestServerInfo _serverInfo;
		private readonly IAgentLangUtil _agentLangUtil;
		/// <summary>
		/// Written by the config-change event and read by Process, possibly on different threads.
		/// </summary>
		private bool _enabled;

		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
		public string Name { get; } = "SendHeartbeatJob";

		public SendHeartbeatJob(
			IConfiguration config,
			ITeamServerService teamServerService,
			ISensorsEnvironment sensorsEnvironment,
			IAgentLangUtil agentLangUtil)
		{
			_config = config;
			_teamServerService = teamServerService;
			_appInfo = sensorsEnvironment.AppInfo;
			_serverInfo = sensorsEnvironment.ServerInfo;
			_agentLangUtil = agentLangUtil;

			this._enabled = config.GetBoolValue("assess.enable") ||
			          config.GetBoolValue("protect.enable") ||
			          config.GetBoolValue("inventory.enable");

			_config.ConfigChanged += this.OnConfigChanged;
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// All three values are read again instead of only the one that changed, so the flag
			// always reflects the current state of every feature.
			if (e.ChangedContainsAny("assess.enable", "inventory.enable", "protect.enable"))
			{
				this._enabled = _config.GetBoolValue("assess.enable") ||
				          _config.GetBoolValue("protect.enable") ||
				          _config.GetBoolValue("inventory.enable");
			}
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			// When disabled the job keeps running but sends nothing, so re-enabling a feature
			// resumes heartbeats without a restart.
			if (this._enabled)
			{
				var command = new Command(_serverInfo.ServerName, _serverInfo.ServerPath,
					_serverInfo.ServerType, _agentLangUtil.GetAgentLanguage(), _appInfo.AppName, _appInfo.VirtualPath);

				GlobalLogger.Debug(() => "Enqueuing heartbeat message for server: " + _serverInfo.ServerPath +
				                       ", app: " + _appInfo.PhysicalPath + ".");

				// The command is queued on the TeamServer service instead of being sent here, so
				// Process does not wait on the network.
				_teamServerService.EnqueueCommand(command);
			}

			return Task.CompletedTask;
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
