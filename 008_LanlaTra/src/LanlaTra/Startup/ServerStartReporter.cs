/*
 * Drives one startup exchange with the team server. It builds a ServerRequest from the
 * environment's server info and the configuration, then awaits the reply. A null reply, a
 * non-success status, or a payload that is not a ServerFeatureConfig each count as failure and
 * make Send return null. The storing and pushing of features happen only after all three checks
 * pass, and in the order shown.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;
using System.Threading.Tasks;

namespace LanlaTra.Startup
{
    /// <summary>
    /// Reports this server's startup to Telrario and, on success, stores the returned feature
    /// config on the shared server info and pushes its features into the configuration value
    /// source.
    /// </summary>
    public class ServerStartReporter : IServerStartReporter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ServerStartReporter");

        private readonly IConfiguration _config;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerClient;
        private readonly IServerFeaturesValueSource _serverFeaturesValueSource;

        public ServerStartReporter(IConfiguration config, ISensorsEnvironment sensorsEnvironment,
            ITeamServerCommunication teamServerClient, IServerFeaturesValueSource serverFeaturesValueSource)
        {
            _config = config;
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerClient = teamServerClient;
            _serverFeaturesValueSource = serverFeaturesValueSource;
        }

        /// <summary>
        /// Sends server startup message to team server.
        /// </summary>
        public async Task<ServerFeatureConfig> Send()
        {
            IRequestServerInfo server = null;
            Features features = null;
            ServerFeatureConfig featureConfig = null;
            bool assessEnable = false;
            bool protectEnable = false;

            server = _sensorsEnvironment.ServerInfo;
            // The message is passed as a lambda, so the string is built only when info logging is
            // enabled.
            Logger.Info(() => "Reporting server '" + server.ServerName + "' startup to Telrario.");

            var startupRequest = new ServerRequest(server, _config);
            var startupResponse = await _teamServerClient.SendRequest(startupRequest);

            if (startupResponse == null || startupResponse.Status != ResponseStatus.Success)
            {
                // The null-conditional operators keep this log line working when no response
                // arrived at all.
                Logger.Error($"Server startup report for '{server.ServerName}' failed. Response: {startupResponse?.Status} ({startupResponse?.ResponseCode})");
                return null;
            }

            // The "as" cast yields null for a payload of any other type, which is then handled the
            // same as a missing payload.
            featureConfig = startupResponse.TsObject as ServerFeatureConfig;
            if (featureConfig == null)
            {
                Logger.Error($"Failed to obtain server configuration from Telrario for server '{server.ServerName}'. Response: {startupResponse?.Status} ({startupResponse?.ResponseCode})");
                return null;
            }

            features = featureConfig.Features;

            Logger.Info(() => "Received server configuration from Telrario. " +
                              $"Server '{server.ServerName}'. " +
                              $"Assess: {features?.Assess?.Enabled}, " +
                              $"Protect: {features?.Protect?.Enabled}, Protect RulesVersion: {featureConfig.RulesVersion}" +
                              $", LogLevel: {features?.LogLevel}");
            // The config is stored on the server info before the value source is updated, so the
            // server info already carries it while that update runs.
            _sensorsEnvironment.ServerInfo.FeatureConfig = featureConfig;

            _serverFeaturesValueSource.UpdateServerFeatures(featureConfig.Features);

            // These flags are read only after the features have been pushed, and they are used
            // only for logging; they do not affect the returned config.
            assessEnable = _config.GetBoolValue("assess.enable");
            Logger.Info(() => $"Assess mode resolves to enable: '{assessEnable}'");
            protectEnable = _config.GetBoolValue("protect.enable");
            Logger.Info(() => $"Protect mode resolves to enable: '{protectEnable}'");

            return featureConfig;
        }
    }
}
