/*
 * Every 30 seconds, while an enabled flag is set, builds a heartbeat command from the current
 * server and application identity and the agent language, and enqueues it on the team server
 * service. The constructor computes the flag from configuration, and the ConfigChanged handler
 * recomputes it when a watched key changes; Process only reads it. Dispose detaches the handler
 * that the constructor attached.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendHeartbeatJob");

        private readonly IConfiguration _config;
        private readonly ITeamServerService _teamServerService;
        private readonly SensorsApplicationInfo _appInfo;
        private readonly IRequestServerInfo _serverInfo;
        private readonly IAgentLangUtil _agentLangUtil;
        /// <summary>
        /// Set only by UpdateState; when false, Process returns at once and nothing is enqueued.
        /// </summary>
        private bool _enabled;

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendHeartbeatJob";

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
            // Computes the flag before subscribing, so the job starts from the current
            // configuration rather than the default false.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Recomputes only when one of these four keys is among the changed values; any other
            // change leaves the flag as it was.
            if (e.ChangedContainsAny("assess.enable",
                                     "inventory.enable",
                                     "protect.enable",
                                     "agent.polling.app_activity_ms"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            int appActivityPollingMs = _config.GetIntValue("agent.polling.app_activity_ms");
            // True when the force_heartbeat key is set, or when any of assess, protect or
            // inventory is enabled and app activity polling is above 30000 ms. Example: assess on
            // with polling 60000 gives true, but polling of exactly 30000 gives false because the
            // test is strict.
            _enabled = _config.GetBoolValue("agent.dotnet.secret.force_heartbeat") ||
                       ((_config.GetBoolValue("assess.enable") ||
                         _config.GetBoolValue("protect.enable") ||
                         _config.GetBoolValue("inventory.enable"))
                        && appActivityPollingMs > 30000);
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return Task.CompletedTask;
            }

            var command = new Command(_serverInfo.ServerName,
                                      _serverInfo.ServerPath,
                                      _serverInfo.ServerType,
                                      _agentLangUtil.GetAgentLanguage(),
                                      _appInfo.AppName,
                                      _appInfo.VirtualPath);
            // The message is built inside a delegate, so the string is formed only if the logger
            // invokes it.
            Logger.Debug(() => $"Enqueuing heartbeat message for server: {_serverInfo.ServerPath}, app: {_appInfo.PhysicalPath}.");
            _teamServerService.EnqueueCommand(command);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
