/*
 * Polls the team server with a server activity request and applies the server feature settings it
 * returns. Process sends the request and waits for the response, deserializes the body and logs
 * the received settings. It warns when the change needs an application restart, then stores the
 * new config on the server info and passes its features to the server features value source. A
 * failed or empty response, or one without features, returns early and leaves the stored settings
 * unchanged. Runs happen only while assess, protect or inventory is enabled, and that flag is
 * recomputed on config changes.
 */
using System;
using System.Collections.Generic;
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
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
    public class SendServerActivityJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendServerActivityJob");

        private readonly ISensorsEnvironment _clientEnvironment;
        private readonly IConfiguration _config;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private bool _enabled;

        /// <summary>
        /// Defaults to 30 seconds; only the constructor can replace it, because the property has no
        /// setter.
        /// </summary>
        public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
        public string Name { get; } = "SendServerActivityJob";

        public SendServerActivityJob(ISensorsEnvironment clientEnvironment,
                                     IConfiguration config,
                                     ITeamServerCommunication teamServerCommunication,
                                     IServerFeaturesValueSource serverFeaturesValuesSource)
        {
            _clientEnvironment = clientEnvironment;
            _config = config;
            _teamServerCommunication = teamServerCommunication;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;
            // This key is read only here, so later changes to it do not alter the interval.
            // Example: 10000 gives 10 seconds, while 0 or a negative value keeps the 30 second
            // default.
            int pollingTime = _config.GetIntValue("agent.polling.server_activity_ms");
            if (pollingTime > 0)
            {
                Interval = TimeSpan.FromMilliseconds(pollingTime);
            }

            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable",
                                     "protect.enable",
                                     "inventory.enable"))
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // Any one of the three features being enabled is enough; unlike the heartbeat job, no
            // polling threshold applies.
            _enabled = _config.GetBoolValue("assess.enable") ||
                       _config.GetBoolValue("protect.enable") ||
                       _config.GetBoolValue("inventory.enable");
        }

        public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return Task.CompletedTask;
            }

            // Read once, so the request, the log message, the restart check and the final update
            // all use the same server info object.
            IRequestServerInfo serverInfo = _clientEnvironment.ServerInfo;
            // send the TeamServer a message specifying the current server and protect settings:
            ServerActivityRequest request = new ServerActivityRequest(
                serverInfo,
                new ServerActivityDTM
                {
                    Protect = new ServerProtectActivityDTM()
                    {
                        LogEnhancers = new Dictionary<long, int>()
                    }
                });

            // The call is synchronous, so this run does not continue until a response object or
            // null comes back.
            TeamServerResponse response = _teamServerCommunication.SendRequestAndWaitForResponse(request);
            string responseBody = response?.ResponseBody;
            // A null response yields a null status, which is not Success, so it also returns here,
            // and no settings change on this path.
            if (response?.Status != ResponseStatus.Success ||
                responseBody == null ||
                string.IsNullOrEmpty(responseBody))
            {
                return Task.CompletedTask;
            }

            // parse out the latest server feature settings:
            ServerFeatureConfig newConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(responseBody);

            var features = newConfig?.Features;
            // Covers both a body that deserializes to null and a config whose Features is null.
            if (features == null)
            {
                Logger.Warn("Received an invalid server config from TeamServer");
                return Task.CompletedTask;
            }

            Logger.Info(() =>
                {
                    return $"Received updated config from TeamServer. " +
                        $"Server '{serverInfo.ServerPath}'. " +
                        $"Assess: {features.Assess?.Enabled}, " +
                        $"Protect: {features.Protect?.Enabled}, " +
                        $"Protect RulesVersion: {newConfig?.RulesVersion}, " +
                        $"ReportActivity: {features.Inventory?.Activity}, " +
                        $"LogLevel: {features.LogLevel}";
                });

            // Compares the previously stored features, which may be null, with the new ones; this
            // only logs a warning, and the new settings are still applied below.
            if (ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig?.Features, features))
            {
                Logger.Warn("Detected new settings from server that require application restart.  Please restart your application to use the new settings.");
            }

            // Must follow the restart check, because overwriting FeatureConfig first would make
            // the check compare the new features with themselves.
            serverInfo.FeatureConfig = newConfig;
            _serverFeaturesValuesSource.UpdateServerFeatures(newConfig?.Features);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
