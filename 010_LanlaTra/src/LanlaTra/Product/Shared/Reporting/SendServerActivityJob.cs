/*
 * Reports server activity to TeamServer and applies the feature configuration it sends back. When
 * any of the assess, protect or inventory switches is on, each Process call posts an activity
 * request with an empty log-enhancer map and parses the reply into a ServerFeatureConfig. It
 * stores that config on the environment's server info and pushes its features into the
 * server-features value source. A config-change subscription recomputes the enabled state, and
 * Dispose removes that subscription.
 */
namespace LanlaTra.Product.Shared.Reporting
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using DalteNo.Configurations;
    using DalteNo.Configurations.Internals.ValueSources;
    using DalteNo.Logs;
    using DalteNo.Processing;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.ServerStartup;
    using DalteNo.Utilities;
    using LanlaTra.Startup.Platform;
    using Telrario.TeamServer;
    using Telrario.TeamServer.Interfaces;
    using Telrario.TeamServer.Requests;

    using NLog;

    public class SendServerActivityJob : IBackgroundJob, IDisposable
    {
        public SendServerActivityJob(
            ISensorsEnvironment clientEnvironment,
            IConfiguration config,
            ITeamServerCommunication teamServerCommunication,
            IServerFeaturesValueSource serverFeaturesValuesSource)
        {
            _clientEnvironment = clientEnvironment;
            _config = config;
            _teamServerCommunication = teamServerCommunication;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;

            // The value is read as milliseconds: 15000 gives a 15-second Interval, while zero or a
            // negative value keeps the 30-second default.
            var seconds = _config.GetIntValue("agent.polling.server_activity_ms");
            if (seconds > 0)
            {
                Interval = TimeSpan.FromMilliseconds(seconds);
            }

            // The enabled state is set before subscribing, so Process sees a value from the start;
            // later it changes only through OnConfigChanged.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendServerActivityJob";

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // When disabled, nothing is sent and the job just completes.
            if (_enabled)
            {
                var serverInfo = _clientEnvironment.ServerInfo;

                var request = new ServerActivityRequest(
                    serverInfo,
                    new ServerActivityDTM
                        {
                            Protect = new ServerProtectActivityDTM()
                                          {
                                              LogEnhancers = new System.Collections.Generic.Dictionary<long, int>()
                                          }
                        });
                // The call blocks until a response arrives, so Process does all its work
                // synchronously and always returns an already completed task.
                var response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
                var responseBody = response?.ResponseBody;

                // A missing, failed or empty response leaves the current feature config untouched,
                // without logging.
                if ((response == null)
                    || (response.Status != ResponseStatus.Success)
                    || (responseBody == null)
                    || (string.IsNullOrEmpty(responseBody)))
                {
                    return Task.CompletedTask;
                }

                var newConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(responseBody);
                var features = newConfig?.Features;
                // A body that parses to no features is logged and ignored, so a bad reply never
                // wipes the stored config.
                if (features == null)
                {
                    Logger.Warn("Received an invalid server config from TeamServer");
                    return Task.CompletedTask;
                }
                Logger.Info(
                    () => $"Received updated config from TeamServer. Server '{serverInfo.ServerPath}'. Assess: {features.Assess?.Enabled}, Protect: {features.Protect?.Enabled}, Protect RulesVersion: {newConfig?.RulesVersion}, ReportActivity: {features.Inventory?.Activity}, LogLevel: {features.LogLevel}");

                // The old features are read from serverInfo before the assignment below overwrites
                // them; comparing afterwards would compare the new config with itself. A change
                // that needs a restart only produces a warning, and the new config is still
                // applied.
                if (ServerFeaturesHelper.DoesServerChangeRequireAppRestart(
                        serverInfo.FeatureConfig?.Features,
                        features))
                {
                    Logger.Warn(
                        "Detected new settings from server that require application restart.  Please restart your application to use the new settings.");
                }

                serverInfo.FeatureConfig = newConfig;

                // The environment's server info and the value source receive the same parsed
                // config, keeping them in step.
                _serverFeaturesValuesSource.UpdateServerFeatures(newConfig?.Features);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing the handler stops the configuration's event from keeping a reference to this
        /// job after disposal.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }

        private static readonly NLog.ILogger? Logger = NLogManager.CreateLogger(nameof(SendServerActivityJob));
        private readonly ISensorsEnvironment _clientEnvironment;
        private readonly IConfiguration _config;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private bool _enabled;

        private void OnConfigChanged(object? sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other key are ignored, so unrelated config updates do not touch the
            // enabled state.
            if (e.ChangedContainsAny(
                new[]
                    {
                        "assess.enable",
                        "protect.enable",
                        "inventory.enable"
                    }))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Any one of the three switches being on enables reporting; only when all three are
            // off do requests stop.
            _enabled = _config.GetBoolValue("assess.enable")
                       || _config.GetBoolValue("protect.enable")
                       || _config.GetBoolValue("inventory.enable");
        }
    }
}
