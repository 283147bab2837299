/*
 * Reports this server's startup to Telrario and applies the feature configuration it sends back.
 * Send builds a ServerRequest from the shared server info and configuration, then awaits the Team
 * Server response. On success it stores the returned ServerFeatureConfig on that server info,
 * pushes its features into the server-features value source, and logs the resolved assess and
 * protect flags. A failed, empty or wrongly typed response is logged and yields null, leaving the
 * server info and the value source untouched. A serializable exception type for version mismatches
 * is declared alongside.
 */
namespace LanlaTra.Startup
{
    using System;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;
    using Common.Configurations;
    using Common.Configurations.Internals.ValueSources;
    using Common.Logs;
    using Common.TeamServerMessages;
    using NLog;
    using Platform;
    using TeamServer;
    using TeamServer.Requests;

    /// <summary>
    /// sends server startup messages to Team Server
    /// </summary>
    public class ServerStartReporter : IServerStartReporter
    {
        private readonly IConfiguration _config;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerClient;
        private readonly IServerFeaturesValueSource _serverFeaturesValueSource;
        /// <summary>
        /// Static, so one logger is shared by all reporter instances.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ServerStartReporter");

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="config"></param>
        /// <param name="sensorsEnvironment"></param>
        /// <param name="teamServerClient"></param>
        /// <param name="serverFeaturesValueSource"></param>
        public ServerStartReporter(
            IConfiguration config,
            ISensorsEnvironment sensorsEnvironment,
            ITeamServerCommunication teamServerClient,
            IServerFeaturesValueSource serverFeaturesValueSource)
        {
            _config = config;
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerClient = teamServerClient;
            _serverFeaturesValueSource = serverFeaturesValueSource;
        }

        /// <summary>
        /// Sends the server startup report to team server
        /// </summary>
        /// <returns></returns>
        public async Task<ServerFeatureConfig> Send()
        {
            Logger.Info(() => $"Reporting server '{_sensorsEnvironment.ServerInfo.ServerName}' startup to Telrario.");

            var request = new ServerRequest(_sensorsEnvironment.ServerInfo, _config);

            // Exceptions from SendRequest are not caught here and propagate to the caller of Send.
            TeamServerResponse response = await _teamServerClient.SendRequest(request);

            // A null response and any non-Success status are treated alike, with an error logged
            // and null returned, so callers must handle a null feature config.
            if (response == null || response.Status != ResponseStatus.Success)
            {
                Logger.Error($"Server startup report for '{_sensorsEnvironment.ServerInfo.ServerName}' failed. Response: {response?.Status} ({response?.ResponseCode})");
                return null;
            }

            // need to cast as a strongly typed object to use it
            var featureConfig = response.TsObject as ServerFeatureConfig;

            // The as cast yields null when TsObject is missing or of another type, so this branch
            // covers both cases even though the status was Success.
            if (featureConfig == null)
            {
                Logger.Error($"Failed to obtain server configuration from Telrario for server '{_sensorsEnvironment.ServerInfo.ServerName}'. Response: {response?.Status} ({response?.ResponseCode})");
                return null;
            }

            // Features may be null; the log below uses null-conditional access, but
            // UpdateServerFeatures receives the value as is.
            var features = featureConfig.Features;

            Logger.Info(() => $"Received server configuration from Telrario. Server '{_sensorsEnvironment.ServerInfo.ServerName}'. " +
                                       $"Assess: {features?.Assess?.Enabled}, Protect: {features?.Protect?.Enabled}, " +
                                       $"Protect RulesVersion: {featureConfig.RulesVersion}, " +
                                       $"LogLevel: {features?.LogLevel}");

            // Mutates the ServerInfo held by the shared sensors environment, so every holder of
            // that environment sees the new feature config.
            _sensorsEnvironment.ServerInfo.FeatureConfig = featureConfig;

            _serverFeaturesValueSource.UpdateServerFeatures(featureConfig.Features);

            // Read after the update so that, where configuration draws on the server-features
            // value source, the logged flags reflect the server's settings.
            bool assessEnable = _config.GetBoolValue("assess.enable");
            Logger.Info(() => $"Assess mode resolves to enable: '{assessEnable}'");

            bool protectEnable = _config.GetBoolValue("protect.enable");
            Logger.Info(() => $"Protect mode resolves to enable: '{protectEnable}'");

            // The returned object is the same instance now stored on ServerInfo.
            return featureConfig;
        }
    }

    /// <summary>
    /// thrown on a version mismatch
    /// </summary>
    [Serializable]
    public class VersionMismatchException : Exception
    {
        /// <summary>
        /// main ctor
        /// </summary>
        public VersionMismatchException()
            : base()
        {
        }

        /// <summary>
        /// error ctor
        /// </summary>
        /// <param name="message"></param>
        public VersionMismatchException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// inner ctor
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
        public VersionMismatchException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// serialization ctor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected VersionMismatchException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
