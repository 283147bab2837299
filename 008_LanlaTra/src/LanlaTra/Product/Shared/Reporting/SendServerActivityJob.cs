/*
 * Polls the team server for its feature configuration and applies the answer locally. Each enabled
 * run sends a server activity request with an empty protect log-enhancer map and blocks until the
 * response arrives. It then deserializes the body as a feature config and warns when the change
 * needs an application restart. Finally it stores the config on the environment's server info and
 * pushes its features to the server-features value source. It runs while any of assess, protect or
 * inventory is enabled; the flag is refreshed on config change, but the interval is read only
 * once, in the constructor.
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
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class SendServerActivityJob : IBackgroundJob
	{
		public TimeSpan Interval { get; } = TimeSpan.FromSeconds(30);
		public string Name { get; } = nameof(SendServerActivityJob);

		private readonly ISensorsEnvironment _clientEnvironment;
		private readonly IConfiguration _config;
		private readonly ITeamServerCommunication _teamServerCommunication;
		private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
		private bool _enabled;

		public SendServerActivityJob(ISensorsEnvironment clientEnvironment,
			IConfiguration config,
			ITeamServerCommunication teamServerCommunication,
			IServerFeaturesValueSource serverFeaturesValuesSource)
		{
			_clientEnvironment = clientEnvironment;
			_config = config;
			_teamServerCommunication = teamServerCommunication;
			_serverFeaturesValuesSource = serverFeaturesValuesSource;

			var interval = _config.GetIntValue("agent.polling.server_activity_ms");
			
			// A positive agent.polling.server_activity_ms replaces the 30-second default, so 5000
			// gives 5 seconds; zero or a negative value keeps 30 seconds.
			if (interval > 0)
			{
				this.Interval = TimeSpan.FromMilliseconds(interval);
			}
			
			UpdateState();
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
			this._enabled = _config.GetBoolValue("assess.enable")
			                || _config.GetBoolValue("protect.enable")
			                || _config.GetBoolValue("inventory.enable");
		}

		public Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			if (_enabled)
			{
				// build the request
				var serverInfo = _clientEnvironment.ServerInfo;
				var serverActivityDtm = new ServerActivityDTM
				{
					Protect = new ServerProtectActivityDTM
					{
						LogEnhancers = new System.Collections.Generic.Dictionary<long, int>()
					}
				};

				// Synchronous call: the job's thread waits here for the reply, and the
				// cancellation token is not passed on.
				var response = _teamServerCommunication.SendRequestAndWaitForResponse(
					new ServerActivityRequest(serverInfo, serverActivityDtm));

				var responseBody = response?.ResponseBody;
				// Any failed, missing or empty reply ends the run quietly and leaves the current
				// config unchanged.
				if (response == null
				    || response.Status != ResponseStatus.Success
				    || responseBody == null
				    || string.IsNullOrEmpty(responseBody))
				{
					return Task.CompletedTask;
				}

				// deserialize the response and update our client with the new config
				var newConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(responseBody);

				var features = newConfig?.Features;
				// A body that deserializes to null or lacks Features is logged as invalid and not
				// applied.
				if (features == null)
				{
					Logger.Warn("Received an invalid server config from TeamServer");
					return Task.CompletedTask;
				}

				Logger.Info(() => $"Received updated config from TeamServer. Server '{serverInfo.ServerPath}'. " +
				                  $"Assess: {features.Assess?.Enabled}, " +
				                 $"Protect: {features.Protect?.Enabled}, " +
				                  $"Protect RulesVersion: {newConfig?.RulesVersion}, " +
				                  $"ReportActivity: {features.Inventory?.Activity}, " +
				                  $"LogLevel: {features.LogLevel}");

				// Compares the stored features with the new ones, so it must run before
				// FeatureConfig is overwritten below; a needed restart is only logged, and the new
				// config is still applied.
				if (ServerFeaturesHelper.DoesServerChangeRequireAppRestart(serverInfo.FeatureConfig?.Features, features))
				{
					Logger.Warn("Detected new settings from server that require application restart.  Please restart your application to use the new settings.");
				}
				
				serverInfo.FeatureConfig = newConfig;

				_serverFeaturesValuesSource.UpdateServerFeatures(newConfig?.Features);
			}
			
			return Task.CompletedTask;
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SendServerActivityJob));
	}
}
