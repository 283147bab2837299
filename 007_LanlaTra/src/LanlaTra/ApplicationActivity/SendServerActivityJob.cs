/*
 * Periodically reports server activity to TeamServer and applies the feature configuration that
 * comes back. The constructor reads the polling interval and whether any of the assess, protect or
 * inventory features is enabled, and it stays subscribed to configuration changes to keep that
 * flag current. Each Process run sends a request with an empty protect activity payload and waits
 * for the reply. A valid reply is stored on the environment's server info and passed to the server
 * features value source. If the new settings need an application restart, a warning is logged.
 */
namespace LanlaTra.ApplicationActivity
{
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.Configurations;
    using Common.Configurations.Internals.ValueSources;
    using Common.Logs;
    using Common.Processing;
    using Common.Serialization;
    using Common.TeamServerMessages;
    using Common.TeamServerMessages.ServerActivity;
    using Common.Utilities;
    using TeamServer;
    using TeamServer.Interfaces;
    using TeamServer.Requests;
    using Platform;


    /// <inheritdoc />
    public class SendServerActivityJob : IBackgroundJob, IDisposable
    {
        private readonly ISensorsEnvironment _clientEnvironment;
        private readonly IConfiguration _config;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        /// <summary>
        /// Read on every Process run and recomputed only by UpdateState, either in the constructor
        /// or after one of the three feature keys changes.
        /// </summary>
        private bool _enabled;
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendServerActivityJob");

        /// <summary>
        /// Defaults to 30 seconds and is replaced only in the constructor.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendServerActivityJob";

        public SendServerActivityJob(ISensorsEnvironment clientEnvironment, IConfiguration config,
            ITeamServerCommunication teamServerCommunication, IServerFeaturesValueSource serverFeaturesValuesSource)
        {
            _clientEnvironment = clientEnvironment;
            _config = config;
            _teamServerCommunication = teamServerCommunication;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;

            // For example, 5000 gives a 5 second interval, while zero or a negative value keeps
            // the 30 second default.
            var intervalMs = _config.GetIntValue("agent.polling.server_activity_ms");
            if (intervalMs > 0)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs);
            }

            // Computed before subscribing, so the flag is valid even if no configuration change
            // ever arrives.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these keys feed _enabled, so changes to any other setting are ignored here.
            if (e.ChangedContainsAny("assess.enable", "protect.enable",
                "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            this._enabled = _config.GetBoolValue("assess.enable") ||
                            _config.GetBoolValue("protect.enable") ||
                            _config.GetBoolValue("inventory.enable");
        }

        /// <inheritdoc />
        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            // When all three features are off, no request is sent to TeamServer.
            if (this._enabled is false) return Task.CompletedTask;

            var serverInfo = this._clientEnvironment.ServerInfo;
            // Blocks the job until TeamServer responds.
            var response = this._teamServerCommunication.SendRequestAndWaitForResponse(new ServerActivityRequest(
            serverInfo, new ServerActivityDTM
            {
                Protect = new ServerProtectActivityDTM
                {
                    LogEnhancers = new Dictionary<long, int>()
                }
            }));

            // A failed status or an empty body leaves the current configuration unchanged and logs
            // nothing.
            if (response.Status == ResponseStatus.Success && !string.IsNullOrEmpty(response.ResponseBody))
            {
                var newConfig = response.ResponseBody.DeserializeObject<ServerFeatureConfig>();
                var features = newConfig?.Features;

                if (newConfig != null && features != null)
                {
                    Logger.Info(() =>
                        $"Received updated config from TeamServer. Server '{serverInfo.ServerPath}'. Assess: {features.Assess.Enabled}, Protect: {features.Protect.Enabled}, Protect RulesVersion: {newConfig.RulesVersion}, ReportActivity: {features.Inventory.Activity}, LogLevel: {features.LogLevel}");
                    var previousConfig = serverInfo.FeatureConfig?.Features;
                    // The result only triggers a warning, and the new configuration is applied
                    // either way.
                    if (previousConfig.DoesServerChangeRequireAppRestart(features))
                    {
                        Logger.Warn(
                            "Detected new settings from server that require application restart.  Please restart your application to use the new settings.");
                    }
                    
                    serverInfo.FeatureConfig = newConfig;
                    this._serverFeaturesValuesSource.UpdateServerFeatures(newConfig.Features);

                    return Task.CompletedTask;
                }

                // Reached when the body was present but did not deserialize to a config that has
                // Features.
                Logger.Warn("Received an invalid server config from TeamServer");
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Stops later configuration changes from calling UpdateState on a disposed job.
            this._config.ConfigChanged -= OnConfigChanged;
        }
    }
}
