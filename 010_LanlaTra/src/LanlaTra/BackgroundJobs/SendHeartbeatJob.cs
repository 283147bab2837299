/*
 * Enqueues a heartbeat command describing this server and application to the team server service,
 * but only while the assess, protect or inventory feature is enabled in configuration. The enabled
 * flag is computed in the constructor and recomputed by a ConfigChanged handler when one of those
 * keys changes, so Process only reads it. Server and application details come from the sensors
 * environment captured at construction. Dispose unsubscribes the handler.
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
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Services.Commands.SendHeartbeat;
using NLog;

namespace LanlaTra.BackgroundJobs
{
    public class SendHeartbeatJob : IBackgroundJob, IDisposable
    {
        // Fields
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendHeartbeatJob");
        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;

        // Internal state
        private bool _enabled;

        // Interface naming property
        public string Name { get; } = "SendHeartbeatJob";
        /// <summary>
        /// Heartbeats are requested every thirty seconds, ten times as often as the sampling cache
        /// cleanup.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);

        // Constructor
        public SendHeartbeatJob(
            IConfiguration config,
            ITeamServerService teamServerService,
            ISensorsEnvironment sensorsEnvironment,
            IAgentLangUtil agentLangUtil
        )
        {
            _config = config;
            _teamServerService = teamServerService;
            // Only the AppInfo and ServerInfo references are kept; the environment object itself
            // is not stored.
            _appInfo = sensorsEnvironment.AppInfo;
            _serverInfo = sensorsEnvironment.ServerInfo;
            _agentLangUtil = agentLangUtil;

            // Any one flag suffices: assess false, protect true gives true; all three false stops
            // heartbeats until a change re-enables one.
            _enabled = _config.GetBoolValue("assess.enable")
                        || _config.GetBoolValue("protect.enable")
                        || _config.GetBoolValue("inventory.enable");

            // The configuration holds a reference to this handler until Dispose removes it.
            _config.ConfigChanged += OnConfigChanged;
        }

        // Event handler for configuration changed event
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to other keys leave the flag untouched, avoiding three lookups on unrelated
            // updates.
            if (e.ChangedContainsAny("assess.enable", "inventory.enable", "protect.enable"))
            {
                _enabled = _config.GetBoolValue("assess.enable")
                            || _config.GetBoolValue("protect.enable")
                            || _config.GetBoolValue("inventory.enable");
            }
        }

        // Process heartbeat message; intended for periodic execution
        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                // Despite its name, this is the heartbeat command, built from three server values,
                // the agent language and two application values.
                var serverInfo = new Command(
                    _serverInfo.ServerName,
                    _serverInfo.ServerPath,
                    _serverInfo.ServerType,
                    _agentLangUtil.GetAgentLanguage(),
                    _appInfo.AppName,
                    _appInfo.VirtualPath);

                Logger.Debug(() => $"Enqueuing heartbeat message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");

                // The command is only queued; Process does not wait for delivery.
                _teamServerService.EnqueueCommand(serverInfo);
            }

            return Task.CompletedTask;
        }

        // IDisposable
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
