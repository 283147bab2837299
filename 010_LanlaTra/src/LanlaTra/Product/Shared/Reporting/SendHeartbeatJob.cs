/*
 * Enqueues a heartbeat command for this application on every 30-second run while assess, protect
 * or inventory is enabled. The constructor captures the app and server info from the sensors
 * environment once and subscribes to config changes to keep the enabled flag current; Dispose
 * unsubscribes.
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
using static Telrario.TeamServer.Services.Commands.SendHeartbeat;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendHeartbeatJob : IBackgroundJob
    {
        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        /// <summary>
        /// Captured from the environment in the constructor, so this job does not see later
        /// replacement of the environment's AppInfo or ServerInfo objects.
        /// </summary>
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(SendHeartbeatJob));

        /// <summary>
        /// Unlike the other reporting jobs, no config key overrides this interval.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Whether a heartbeat should be sent or not, as determined by config
        /// </summary>
        private bool _enabled;

        public string Name { get; } = nameof(SendHeartbeatJob);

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

            // The same expression is repeated in OnConfigChanged. Changing the set of keys here
            // means changing it there and in the event filter as well.
            _enabled = _config.GetBoolValue("assess.enable") ||
                       _config.GetBoolValue("protect.enable") ||
                       _config.GetBoolValue("inventory.enable");

            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable",
                                     "inventory.enable",
                                     "protect.enable"))
            {
                _enabled = _config.GetBoolValue("assess.enable") ||
                           _config.GetBoolValue("protect.enable") ||
                           _config.GetBoolValue("inventory.enable");
            }
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                // The agent language is looked up on every run rather than cached as in the update
                // job. The command identifies the app by name and virtual path, while the log line
                // below uses the physical path.
                var command = new Command(_serverInfo.ServerName, _serverInfo.ServerPath, _serverInfo.ServerType,
                                          _agentLangUtil.GetAgentLanguage(),
                                          _appInfo.AppName, _appInfo.VirtualPath);

                Logger.Debug(() => $"Enqueuing heartbeat message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");

                // The command is enqueued rather than sent directly, so the job returns a
                // completed task and does not wait for delivery.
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
