/*
 * Listens to three change sources (server feature config, team server app-creation settings and
 * local configuration) and passes their changes on to the exclusion, data-masking, protect and
 * rule-action components. Start attaches the handlers and Dispose detaches them, so no update is
 * applied before Start runs. Each handler compares old values with current ones where it has both.
 * Protect changes from all three sources go through UpdateProtectSettings, which reconfigures the
 * protect manager only when server protect features and app protect settings are both present.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Model;
using LanlaTra.Platform;
using LanlaTra.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Configurations
{
	public class SensorsConfigurationChangeTracker : ISensorsConfigurationChangeTracker, IDisposable
	{
		private readonly IConfiguration _config;
		private readonly SensorsInitState _sensorsState;
		private readonly IExclusionManager _exclusionManager;
		private readonly IProtectManager _protectManager;
		private readonly IDataMaskingManager _dataMaskingManager;
		private readonly IRequestServerInfo _serverInfo;
		private readonly SensorsApplicationInfo _appInfo;
		private readonly ITeamServerValueSource _tsValueSource;

		private static readonly ILogger Logger = NLogManager.CreateLogger("SensorsConfigurationChangeTracker");

		/// <summary>
		/// ServerInfo and AppInfo are read once from the environment here, so later events are
		/// handled against these captured instances.
		/// </summary>
		public SensorsConfigurationChangeTracker(
			IConfiguration config,
			SensorsInitState sensorsState,
			ISensorsEnvironment sensorsEnvironment,
			IExclusionManager exclusionManager,
			IProtectManager protectManager,
			IDataMaskingManager dataMaskingManager,
			ITeamServerValueSource tsValueSource)
		{
			_config = config;
			_sensorsState = sensorsState;
			_exclusionManager = exclusionManager;
			_dataMaskingManager = dataMaskingManager;
			_serverInfo = sensorsEnvironment.ServerInfo;
			_protectManager = protectManager;
			_appInfo = sensorsEnvironment.AppInfo;
			_tsValueSource = tsValueSource;
		}

		public void Start()
		{
			// Update protect status and information when server protect status has changed.
			_serverInfo.FeatureConfigUpdated += ServerInfoOnFeatureConfigUpdated;

			// Apply new values if connection or settings change.
			_tsValueSource.SourceChanged += AppCreationSettingsChanged;

			// Apply new values when any of those simple values change.
			_config.ConfigChanged += OnConfigChanged;
		}

		private void ServerInfoOnFeatureConfigUpdated(object sender, FeatureConfigUpdatedArgs e)
		{
			// object.Equals treats two nulls as equal and otherwise uses the old config's Equals,
			// so an event that brings no real change does nothing.
			if (!Equals(e.OldFeatureConfig, e.NewFeatureConfig))
			{
				Logger.Debug("Server Settings change was detected.");

				// The current value is read from _serverInfo rather than from the event args. An
				// update runs only when protect features now exist and are new or differ from the
				// old ones. Protect features that go away trigger nothing.
				var protectFeatures = _serverInfo.FeatureConfig?.Features?.Protect;
				if (protectFeatures != null && (e.OldFeatureConfig?.Features?.Protect == null ||
				                                !e.OldFeatureConfig.Features.Protect.Equals(
					                                _serverInfo.FeatureConfig.Features.Protect)))
				{
					UpdateProtectSettings(
						protectFeatures: _serverInfo.FeatureConfig.Features.Protect,
						appProtectSettings: _tsValueSource.AppCreationSettings?.Protect);
				}
			}
		}

		private void AppCreationSettingsChanged(object sender, SourceChangedEventArgs e)
		{
			// This cast throws InvalidCastException for any SourceChanged args of another type.
			var settingsChangedEventArgs = (AppCreationSettingsChangedEventArgs) e;
			// Settings that are unchanged or now null are ignored, so clearing the settings leaves
			// every manager as it was.
			if (!Equals(settingsChangedEventArgs.OldSettings, _tsValueSource.AppCreationSettings) &&
			    _tsValueSource.AppCreationSettings != null)
			{
				Logger.Debug("Application Settings change was detected.");

				// Update exclusion settings if settings have changed.
				if (_tsValueSource.AppCreationSettings?.Exclusions != null &&
				    (settingsChangedEventArgs.OldSettings?.Exclusions == null ||
				     !settingsChangedEventArgs.OldSettings.Exclusions.Equals(
					     _tsValueSource.AppCreationSettings.Exclusions)))
				{
					// Exclusions are re-initialized only when they differ from the previous
					// settings or the previous settings had none.
					_exclusionManager.Initialize(_tsValueSource.AppCreationSettings.Exclusions);
					Logger.Info("Exclusion settings have been updated.");
				}

				//update data masking settings if settings are present
				if (_tsValueSource.AppCreationSettings?.DataMaskingSettings != null)
				{
					// Unlike exclusions and protect, data masking is re-initialized on every
					// detected settings change whenever it is present, with no comparison to the
					// old value.
					_dataMaskingManager.Initialize(_tsValueSource.AppCreationSettings.DataMaskingSettings);
					Logger.Info("Data Masking settings have been updated.");
				}

				// Update protect settings if TS protect settings changed.
				if (_tsValueSource.AppCreationSettings?.Protect != null &&
				    (settingsChangedEventArgs.OldSettings?.Protect == null ||
				     !settingsChangedEventArgs.OldSettings.Protect.Equals(
					     _tsValueSource.AppCreationSettings.Protect)))
				{
					// Server protect features may still be null here, in which case
					// UpdateProtectSettings does nothing.
					UpdateProtectSettings(
						protectFeatures: _serverInfo?.FeatureConfig?.Features?.Protect,
						appProtectSettings: _tsValueSource.AppCreationSettings.Protect);
				}
			}
		}

		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			Logger.Debug("Configuration change was detected.");

			// The rule action map is rebuilt from _config only when this key is among the changed
			// values.
			if (e.ChangedContainsAny(new[] { "assess.disabled_rules" }))
			{
				_sensorsState.RuleActionMap.DisableRules(_config);
			}

			// Protect is reconfigured on every config change, whichever keys changed, because
			// Configure also receives _config.
			UpdateProtectSettings(
				protectFeatures: _serverInfo?.FeatureConfig?.Features?.Protect,
				appProtectSettings: _tsValueSource.AppCreationSettings?.Protect);
		}

		private void UpdateProtectSettings(
			ProtectFeatures protectFeatures,
			AppProtectSettings appProtectSettings)
		{
			// When either input is null, the protect manager keeps its previous configuration.
			if (protectFeatures != null && appProtectSettings != null)
			{
				Logger.Debug("Protect settings have been updated.");

				// Server features form the base settings and the app's protect settings are passed
				// separately as overrides.
				var protectSettings = new ProtectSettings(protectFeatures);

				_protectManager.Configure(
					config: _config,
					protectSettings: protectSettings,
					protectOverrides: appProtectSettings);
			}
		}

		/// <summary>
		/// This detaches the three handlers that Start attached, so the sources stop calling into
		/// this tracker.
		/// </summary>
		public void Dispose()
		{
			_serverInfo.FeatureConfigUpdated -= ServerInfoOnFeatureConfigUpdated;
			_tsValueSource.SourceChanged -= AppCreationSettingsChanged;
			_config.ConfigChanged -= OnConfigChanged;
		}
	}
}
