/*
 * Routes three sources of change to the managers that consume them: server feature config updates,
 * app creation settings from the value source, and local configuration edits. Start subscribes to
 * all three events and runs the feature config path once with a null old config, so the initial
 * protect settings get applied. Each path checks for a real change before doing work. Protect
 * settings are applied only when both the server's protect features and the app's protect settings
 * exist. Dispose removes the same three subscriptions.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Product.Shared
{
	/// <summary>
	/// This class serves to handle changes to all configuration settings so they can occur separately from
	///   other classes where <see cref="IConfiguration"/> is needed.
	/// </summary>
	public class SensorsConfigurationChangeTracker : ISensorsConfigurationChangeTracker, IDisposable
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SensorsConfigurationChangeTracker));

		private readonly IConfiguration _config;
		private readonly SensorsInitState _sensorsState;
		private readonly IExclusionManager _exclusionManager;
		private readonly IProtectManager _protectManager;
		private readonly IDataMaskingManager _dataMaskingManager;
		private readonly IRequestServerInfo _serverInfo;
		private readonly SensorsApplicationInfo _appInfo;
		private readonly ITeamServerValueSource _tsValueSource;
		private readonly ISecurityFileLogger _securityFileLogger;

		public SensorsConfigurationChangeTracker(IConfiguration config, SensorsInitState sensorsState, ISensorsEnvironment sensorsEnvironment, IExclusionManager exclusionManager, IProtectManager protectManager, IDataMaskingManager dataMaskingManager, ITeamServerValueSource tsValueSource, ISecurityFileLogger securityFileLogger)
		{
			_config = config;
			_sensorsState = sensorsState;
			_serverInfo = sensorsEnvironment.ServerInfo;
			_appInfo = sensorsEnvironment.AppInfo;
			_exclusionManager = exclusionManager;
			_protectManager = protectManager;
			_dataMaskingManager = dataMaskingManager;
			_tsValueSource = tsValueSource;
			_securityFileLogger = securityFileLogger;
		}

		/// <inheritdoc />
		public void Start(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings)
		{
			_serverInfo.FeatureConfigUpdated += ServerInfoOnFeatureConfigUpdated;
			_tsValueSource.SourceChanged += AppCreationSettingsChanged;
			_config.ConfigChanged += OnConfigChanged;
			// With a null old config this proceeds whenever featureConfig is non-null. If
			// featureConfig is also null, Equals(null, null) is true and nothing is applied.
			HandleServerInfoOnFeatureConfigUpdated(null, featureConfig);
		}

		private void ServerInfoOnFeatureConfigUpdated(object sender, FeatureConfigUpdatedArgs e)
		{
			HandleServerInfoOnFeatureConfigUpdated(e.OldFeatureConfig, e.NewFeatureConfig);
		}

		private void HandleServerInfoOnFeatureConfigUpdated(ServerFeatureConfig oldFeatureConfig, ServerFeatureConfig newFeatureConfig)
		{
			// Only update values when this is a change
			if (Equals(oldFeatureConfig, newFeatureConfig))
			{
				return;
			}

			Logger.Debug("Server Settings change was detected.");
			// The protect values are read from the current _serverInfo.FeatureConfig, not from
			// newFeatureConfig. Protect is reconfigured when it first appears or when it differs
			// from the old config's protect section.
			if (_serverInfo.FeatureConfig?.Features?.Protect != null && (oldFeatureConfig?.Features?.Protect == null || oldFeatureConfig.Features.Protect.Equals(_serverInfo.FeatureConfig.Features.Protect) == false))
			{
				UpdateProtectSettings(_serverInfo.FeatureConfig.Features.Protect, _tsValueSource.AppCreationSettings?.Protect);
			}
		}

		private void AppCreationSettingsChanged(object sender, SourceChangedEventArgs e)
		{
			// Assumes the value source always raises SourceChanged with this args type; any other
			// type throws InvalidCastException here.
			var appCreationSettingsChangedEventArgs = (AppCreationSettingsChangedEventArgs)e;

			// Compares the previous settings with the current ones held by the value source.
			// Returns when they are equal, including when both are null.
			if (Equals(appCreationSettingsChangedEventArgs.OldSettings, _tsValueSource.AppCreationSettings))
			{
				return;
			}

			var settings = _tsValueSource.AppCreationSettings;
			if (settings == null)
			{
				return;
			}

			Logger.Debug("Application Settings change was detected.");
			if (_tsValueSource.AppCreationSettings?.Exclusions != null)
			{
				// Exclusions are reinitialized only when they are new or differ from the previous
				// ones, so unchanged exclusions are not rebuilt.
				if (appCreationSettingsChangedEventArgs.OldSettings?.Exclusions == null || appCreationSettingsChangedEventArgs.OldSettings.Exclusions.Equals(_tsValueSource.AppCreationSettings.Exclusions) == false)
				{
					_exclusionManager.Initialize(_tsValueSource.AppCreationSettings.Exclusions);
					Logger.Info("Exclusion settings have been updated.");
				}
			}

			if (_tsValueSource.AppCreationSettings?.DataMaskingSettings != null)
			{
				// Unlike exclusions and protect, data masking is reinitialized on every settings
				// change, without comparing against the old value.
				_dataMaskingManager.Initialize(_tsValueSource.AppCreationSettings.DataMaskingSettings);
				Logger.Info("Data Masking settings have been updated.");
			}

			if (_tsValueSource.AppCreationSettings?.Protect != null &&
			    (appCreationSettingsChangedEventArgs.OldSettings?.Protect == null ||
			     appCreationSettingsChangedEventArgs.OldSettings.Protect.Equals(_tsValueSource.AppCreationSettings.Protect) == false))
			{
				// Pairs the new app protect settings with the server's current protect features.
				// If the server has no protect features, UpdateProtectSettings does nothing.
				UpdateProtectSettings(_serverInfo?.FeatureConfig?.Features?.Protect, _tsValueSource.AppCreationSettings.Protect);
			}
		}

		/// <summary>
		///     This event handler will be called when an IConfig has been updated. Disabled assess rules are
		///     reapplied when they changed, and the protect settings are updated.
		/// </summary>
		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			Logger.Debug("Configuration change was detected.");
			// Disabled rules are reapplied only when that key changed. Before RuleActionMap is
			// set, the call is skipped.
			if (e.ChangedContainsAny("assess.disabled_rules"))
			{
				_sensorsState.RuleActionMap?.DisableRules(_config);
			}

			// Protect is reconfigured on every config change, whatever keys changed, because
			// Configure also reads from _config.
			UpdateProtectSettings(_serverInfo?.FeatureConfig?.Features?.Protect, _tsValueSource.AppCreationSettings?.Protect);
		}

		private void UpdateProtectSettings(ProtectFeatures protectFeatures, AppProtectSettings appProtectSettings)
		{
			ProtectSettings protectSettings = null;
			// Both halves are required. When either is missing, nothing is reconfigured and the
			// previous protect configuration stays in effect.
			if (protectFeatures != null && appProtectSettings != null)
			{
				Logger.Debug("Protect settings have been updated.");
				protectSettings = new ProtectSettings(protectFeatures);
				_protectManager.Configure(_config, protectSettings, appProtectSettings);
				// The security file logger is refreshed only after the protect manager has taken
				// the new configuration.
				_securityFileLogger.Update();
			}
		}

		public void Dispose()
		{
			// Unsubscribes the same three handlers that Start attached, so events raised later no
			// longer reach this instance.
			_serverInfo.FeatureConfigUpdated -= ServerInfoOnFeatureConfigUpdated;
			_tsValueSource.SourceChanged -= AppCreationSettingsChanged;
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
