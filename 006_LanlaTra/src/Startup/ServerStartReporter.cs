/*
 * Reports server startup to the team server and returns the server's feature configuration. A
 * non-success status or a reply without a ServerFeatureConfig gives null instead of an exception.
 * SensorsInitializer treats that null as a disabled agent, and the application still starts. A
 * valid configuration is logged, stored on the shared ServerInfo, and pushed into the
 * server-features value source. Send then logs the resolved assess and protect enable flags.
 */
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;

namespace LanlaTra.Startup
{
	public class ServerStartReporter : IServerStartReporter
	{
		readonly IConfiguration _config;
		readonly ISensorsEnvironment _sensorsEnvironment;
		readonly ITeamServerCommunication _teamServerClient;
		readonly IServerFeaturesValueSource _serverFeaturesValueSource;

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

		public async Task<ServerFeatureConfig> Send()
		{
			var server = _sensorsEnvironment.ServerInfo;

			Logging.GlobalLogger.Info(() => $"Reporting server '{server.ServerName}' startup to Telrario.");

			var request = new ServerRequest(server, _config);
			var response = await _teamServerClient.SendRequest(request);

			// Note that we do not want to throw SensorStartException because we currently
			// want to allow the app to start, but Telrario will be disabled.
			if (response.Status != ResponseStatus.Success)
			{
				Logging.GlobalLogger.Error($"Server startup report for '{server.ServerName}' failed. Response: {response.Status} ({response.ResponseCode})");
				return null;
			}

			// The as-cast turns a missing or differently typed TsObject into null rather than an
			// exception.
			var featureConfig = response.TsObject as ServerFeatureConfig;
			if (featureConfig == null)
			{
				Logging.GlobalLogger.Error($"Failed to obtain server configuration from Telrario for server '{server.ServerName}'. Response: {response.Status} ({response.ResponseCode})");
				return null;
			}

			var features = featureConfig.Features;

			Logging.GlobalLogger.Info(
				() => $"Received server configuration from Telrario. Server '{server.ServerName}'. " +
						$"Assess: {features.Assess.Enabled}, " +
						$"Protect: {features.Protect.Enabled}, " +
						$"Protect RulesVersion: {featureConfig.RulesVersion}, " +
						$"LogLevel: {features.LogLevel}");

			// PolicyProvider later reads this FeatureConfig from ServerInfo to add assess security
			// controls, so it must be set before the policy is built.
			_sensorsEnvironment.ServerInfo.FeatureConfig = featureConfig;
			_serverFeaturesValueSource.UpdateServerFeatures(featureConfig.Features);

			// Read only after the server features are pushed into the value source above.
			var assessEnable = _config.GetBoolValue("assess.enable");
			Logging.GlobalLogger.Info(() => $"Assess mode resolves to enable: '{assessEnable}'");
			
			var protectEnable = _config.GetBoolValue("protect.enable");
			Logging.GlobalLogger.Info(() => $"Protect mode resolves to enable: '{protectEnable}'");

			return featureConfig;
		}
	}
}
