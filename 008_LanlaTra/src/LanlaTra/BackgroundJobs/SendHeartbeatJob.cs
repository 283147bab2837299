/*
 * Every 30 seconds, queues a heartbeat command that describes this server and application, but
 * only while assess, protect or inventory is enabled. The constructor computes the enabled flag
 * and subscribes to ConfigChanged. The handler recomputes the flag when one of those keys changes,
 * and Process reads it on each tick. Dispose unsubscribes the handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands.SendHeartbeat;
using NLog;

namespace LanlaTra.BackgroundJobs
{
    public class SendHeartbeatJob : IBackgroundJob, IDisposable
    {
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        public string Name { get; } = nameof(SendHeartbeatJob);

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendHeartbeatJob));

        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly TeamServer.Interfaces.IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;

        /// <summary>
        /// True when any one of the three keys is true. For example, assess false, protect true and
        /// inventory false gives true; only all three false gives false.
        /// </summary>
        private bool _enabled;

        public SendHeartbeatJob(IConfiguration config, ITeamServerService teamServerService, ISensorsEnvironment sensorsEnvironment, IAgentLangUtil agentLangUtil)
        {
            _config = config;
            _teamServerService = teamServerService;

            _appInfo = sensorsEnvironment.AppInfo;
            _serverInfo = sensorsEnvironment.ServerInfo;
            _agentLangUtil = agentLangUtil;
            _enabled = _config.GetBoolValue("assess.enable") ||
                       _config.GetBoolValue("protect.enable") ||
                       _config.GetBoolValue("inventory.enable");

            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // A change to any other key leaves the flag as it is. The flag is rebuilt from the
            // configuration's current values, not from the event arguments.
            if (e.ChangedContainsAny("assess.enable", "inventory.enable", "protect.enable"))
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
                // Server and app info were captured in the constructor, while the agent language
                // is fetched again on each tick.
                var command = new Command(
                    _serverInfo.ServerName,
                    _serverInfo.ServerPath,
                    _serverInfo.ServerType,
                    _agentLangUtil.GetAgentLanguage(),
                    _appInfo.AppName,
                    _appInfo.VirtualPath);

                Logger.Debug(() => $"Enqueuing heartbeat message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");
                // Only queues the command, so Process returns without waiting for the send.
                _teamServerService.EnqueueCommand(command);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Without this, the configuration would keep a reference to the job and keep calling
        /// OnConfigChanged after disposal.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
