/*
 * Sends one server startup request built from the environment's ServerInfo and configuration. On
 * success it publishes the returned ServerFeatureConfig in two places: on the shared ServerInfo
 * object and in the server features value source. A failed or unrecognised response returns null
 * and leaves both untouched. After the update it logs the assess and protect enable settings as
 * configuration then reports them.
 */
using System;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Startup
{
	/// <summary>
	/// Reports this server's startup to Telrario and applies the feature settings returned in the
	/// response.
	/// </summary>
	public class ServerStartReporter : IServerStartReporter
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ServerStartReporter");

		private readonly IConfiguration _config;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly ITeamServerCommunication _teamServerClient;
		private readonly IServerFeaturesValueSource _serverFeaturesValueSource;

		public ServerStartReporter(IConfiguration config,
			ISensorsEnvironment sensorsEnvironment,
			ITeamServerCommunication teamServerClient,
			IServerFeaturesValueSource serverFeaturesValueSource)
		{
			_config = config;
			_sensorsEnvironment = sensorsEnvironment;
			_teamServerClient = teamServerClient;
			_serverFeaturesValueSource = serverFeaturesValueSource;
		}

		///<inheritdoc />
		public async Task<ServerFeatureConfig> Send()
		{
			var server = _sensorsEnvironment.ServerInfo;
			// The lambda form lets NLog build the message only when Info logging is enabled.
			Logger.Info(() => $"Reporting server '{server.ServerName}' startup to Telrario.");
			var request = new ServerRequest(server, _config);
			var response = await _teamServerClient.SendRequest(request);
			// A null response and any non-success status are treated alike: an error is logged and
			// null is returned, so callers must handle a missing feature config.
			if (response == null || response.Status != ResponseStatus.Success)
			{
				Logger.Error($"Server startup report for '{server.ServerName}' failed. Response: {response?.Status} ({response?.ResponseCode})");
				return null;
			}
			// A successful response whose payload is not a ServerFeatureConfig also counts as
			// failure; the "as" cast yields null rather than throwing.
			var featureConfig = response.TsObject as ServerFeatureConfig;
			if (featureConfig == null)
			{
				Logger.Error($"Failed to obtain server configuration from Telrario for server '{server.ServerName}'. Response: {response.Status} ({response.ResponseCode})");
				return null;
			}
			var features = featureConfig.Features;
			Logger.Info(() => FormatReceivedFeatureRequest(features, featureConfig.RulesVersion));

			// ServerInfo is shared through ISensorsEnvironment, so this assignment makes the
			// config visible to every holder of that environment.
			_sensorsEnvironment.ServerInfo.FeatureConfig = featureConfig;

			_serverFeaturesValueSource.UpdateServerFeatures(featureConfig.Features);

			// These values are read after UpdateServerFeatures, so the log shows what
			// configuration reports once the server features are in place.
			var assessEnable = _config.GetBoolValue("assess.enable");
			Logger.Info(() => FormatAssessFeaturesAtStartup(assessEnable));
			var protectEnable = _config.GetBoolValue("protect.enable");
			Logger.Info(() => FormatProtectFeaturesAtStartup(protectEnable));
			return featureConfig;
		}

		private string FormatReceivedFeatureRequest(Features features, string rulesVersion)
		{
			// Null-conditional access makes a missing Features, Assess or Protect section print as
			// an empty value instead of throwing.
			return "Received server configuration from Telrario. Server '" + _sensorsEnvironment.ServerInfo.ServerName + "'. " +
					"Assess: " + string.Format("{0}, ", features?.Assess?.Enabled) +
					"Protect: " + string.Format("{0}, ", features?.Protect?.Enabled) +
					"Protect RulesVersion: " + $"{rulesVersion}, " +
					"LogLevel: " + string.Format("{0}", features?.LogLevel);
		}

		private static string FormatAssessFeaturesAtStartup(bool assessEnable)
		{
			return string.Format("Assess mode resolves to enable: '{0}'", assessEnable);
		}

		private static string FormatProtectFeaturesAtStartup(bool protectEnable)
		{
			return string.Format("Protect mode resolves to enable: '{0}'", protectEnable);
		}
	}
}
