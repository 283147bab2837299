/*
 * Background job that polls the server with a server-activity request and applies any feature
 * config it returns. The interval is 30 seconds unless agent.polling.server_activity_ms is
 * positive. It runs only while assess, protect or inventory is enabled; that flag is recomputed
 * when one of those keys changes. A successful non-empty response is deserialized into a
 * ServerFeatureConfig. A config without Features is rejected with a warning. Otherwise the job
 * warns if the change needs an application restart, stores the config on the server info and then
 * updates the configuration value source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerActivity;
using DalteNo.Utilities;
using LanlaTra.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.ApplicationActivity
{
    public class SendServerActivityJob : IBackgroundJob, IDisposable
    {
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendServerActivityJob";

        private readonly ISensorsEnvironment _clientEnvironment;
        private readonly IConfiguration _config;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private bool _enabled;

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

            // Interval is a get-only auto-property, which the constructor may still assign; zero
            // or a negative value keeps the 30-second default.
            int interval = _config.GetIntValue("agent.polling.server_activity_ms");
            if (interval > 0)
            {
                Interval = TimeSpan.FromMilliseconds(interval);
            }

            UpdateState();

            // Attached after the initial state is computed and detached in Dispose.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "protect.enable", "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Any one of the three features being on enables polling; all three off makes Process
            // a no-op.
            _enabled = _config.GetBoolValue("assess.enable") || 
                       _config.GetBoolValue("protect.enable") || 
                       _config.GetBoolValue("inventory.enable");
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (_enabled)
            {
                var serverInfo = _clientEnvironment.ServerInfo;

                // Sends an activity payload whose protect section holds only an empty log-enhancer
                // dictionary.
                var serverActivity = new ServerActivityDTM
                {
                    Protect = new ServerProtectActivityDTM
                    {
                        LogEnhancers = new System.Collections.Generic.Dictionary<long, int>()
                    }
                };

                // Blocks this job run until the response arrives; the cancellation token is not
                // passed to the request.
                var result = _teamServerCommunication.SendRequestAndWaitForResponse(new ServerActivityRequest(serverInfo, serverActivity));

                if (result.Status == ResponseStatus.Success && !string.IsNullOrEmpty(result.ResponseBody))
                {
                    var newConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(result.ResponseBody);

                    var newFeatures = newConfig.Features;
                    // A response lacking Features is rejected, leaving the previously stored
                    // config in place.
                    if (newFeatures == null)
                    {
                        Logging.GlobalLogger.Warn("Received an invalid server config from TeamServer");
                        return Task.CompletedTask;
                    }

                    Logging.GlobalLogger.Info(() =>
                        $"Received updated config from TeamServer. Server '{serverInfo.ServerPath}'. " +
                        $"Assess: {newFeatures.Assess.Enabled}, " +
                        $"Protect: {newFeatures.Protect.Enabled}, " +
                        $"Protect RulesVersion: {newConfig.RulesVersion}, " +
                        $"ReportActivity: {newFeatures.Inventory.Activity}, " +
                        $"LogLevel: {newFeatures.LogLevel}");

                    // The old features are null when no config was stored yet; the check only logs
                    // a warning and the new config is applied either way.
                    if (ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig?.Features, newFeatures))
                    {
                        Logging.GlobalLogger.Warn("Detected new settings from server that require application restart.  Please restart your application to use the new settings.");
                    }

                    // Storing the config on the server info must precede the value-source update,
                    // as the existing comment below notes.
                    serverInfo.FeatureConfig = newConfig;

                    // This needs to happen after we set the FeatureConfig values above
                    _serverFeaturesValuesSource.UpdateServerFeatures(newConfig.Features);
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
