/*
 * Keeps sensor rule, exclusion, data-masking and protect configuration in step with three change
 * sources: server feature config, team-server application settings and local configuration values.
 * Start subscribes a handler to each source, and Dispose removes the same three. Each handler can
 * end in UpdateProtectSettings, which reconfigures the protect manager only when both the server's
 * protect features and the application's protect settings are present. Handlers return early when
 * the relevant section is unchanged, so repeated identical notifications cause no reconfiguration.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Models;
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

namespace LanlaTra.Configurations
{
    /// <summary>
    /// Handles configuration changes specific to the Sensors component.
    /// 
    /// This is responsible for updating things like rule states and their action/exclusion configurations.
    /// </summary>
    public class SensorsConfigurationChangeTracker : ISensorsConfigurationChangeTracker, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly SensorsInitState _sensorsState;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectManager _protectManager;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IRequestServerInfo _serverInfo;
        private readonly SensorsApplicationInfo _appInfo;
        /// <summary>
        /// Supplies the current AppCreationSettings and raises SourceChanged when they are
        /// replaced.
        /// </summary>
        private readonly Common.Configurations.Internals.ValueSources.ITeamServerValueSource _tsValueSource;

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SensorsConfigurationChangeTracker");

        /// <summary>
        /// ServerInfo and AppInfo are read from the environment once here, so later replacement of
        /// those environment properties is not picked up.
        /// </summary>
        public SensorsConfigurationChangeTracker(
            IConfiguration config,
            SensorsInitState sensorsState,
            ISensorsEnvironment sensorsEnvironment,
            IExclusionManager exclusionManager,
            IProtectManager protectManager,
            IDataMaskingManager dataMaskingManager,
            Common.Configurations.Internals.ValueSources.ITeamServerValueSource tsValueSource)
        {
            _config = config;
            _sensorsState = sensorsState;
            _serverInfo = sensorsEnvironment.ServerInfo;
            _exclusionManager = exclusionManager;
            _dataMaskingManager = dataMaskingManager;
            _protectManager = protectManager;
            _appInfo = sensorsEnvironment.AppInfo;
            _tsValueSource = tsValueSource;
        }

        /// <summary>
        /// No handler runs until this is called.
        /// </summary>
        public void Start()
        {
            _serverInfo.FeatureConfigUpdated += ServerInfoOnFeatureConfigUpdated;
            _tsValueSource.SourceChanged += AppCreationSettingsChanged;
            _config.ConfigChanged += OnConfigChanged;
        }

        private void ServerInfoOnFeatureConfigUpdated(object sender, FeatureConfigUpdatedArgs e)
        {
            // An identical old and new feature config leaves nothing to react to.
            if (object.Equals(e.OldFeatureConfig, e.NewFeatureConfig))
            {
                return;
            }

            Logger.Debug(() => "Server Settings change was detected.");
            // The previous protect section is compared with the one now on the server info; if
            // either is missing, the update is attempted and UpdateProtectSettings decides whether
            // to act.
            if (_serverInfo.FeatureConfig?.Features?.Protect != null && 
                e.OldFeatureConfig?.Features?.Protect != null &&
                e.OldFeatureConfig.Features.Protect.Equals(_serverInfo.FeatureConfig.Features.Protect))
            {
                return;
            }
            UpdateProtectSettings(_serverInfo.FeatureConfig?.Features?.Protect, _tsValueSource.AppCreationSettings?.Protect);
        }

        private void AppCreationSettingsChanged(object sender, SourceChangedEventArgs e)
        {
            // Assumes this source raises only AppCreationSettingsChangedEventArgs; any other
            // argument type makes the cast throw InvalidCastException.
            var changedArgs = (Common.Configurations.Internals.ValueSources.AppCreationSettingsChangedEventArgs)e;
            if (object.Equals(changedArgs.OldSettings, _tsValueSource.AppCreationSettings))
            {
                return;
            }

            // A null replacement leaves exclusions, masking and protect as they were rather than
            // clearing them.
            if (_tsValueSource.AppCreationSettings is null)
            {
                return;
            }

            Logger.Debug(() => "Application Settings change was detected.");
            if (_tsValueSource.AppCreationSettings?.Exclusions != null)
            {
                // Exclusions are rebuilt when they are new or differ from the previous ones, and
                // left alone when equal.
                if (changedArgs.OldSettings?.Exclusions is null || 
                    !changedArgs.OldSettings.Exclusions.Equals(_tsValueSource.AppCreationSettings.Exclusions))
                {
                    _exclusionManager.Initialize(_tsValueSource.AppCreationSettings.Exclusions);
                    Logger.Info(() => "Exclusion settings have been updated.");
                }
            }
            if (_tsValueSource.AppCreationSettings?.DataMaskingSettings != null)
            {
                // Unlike exclusions, masking is re-initialized on every application-settings
                // change that carries masking settings, whether they changed or not.
                _dataMaskingManager.Initialize(_tsValueSource.AppCreationSettings.DataMaskingSettings);
                Logger.Info(() => "Data Masking settings have been updated.");
            }
            // Protect is reconfigured unless both the old and the current protect settings are
            // present and equal; if the current settings are missing, UpdateProtectSettings then
            // does nothing.
            if (_tsValueSource.AppCreationSettings?.Protect != null && 
                changedArgs.OldSettings?.Protect != null &&
                changedArgs.OldSettings.Protect.Equals(_tsValueSource.AppCreationSettings.Protect))
            {
                return;
            }
            UpdateProtectSettings(_serverInfo?.FeatureConfig?.Features?.Protect, _tsValueSource.AppCreationSettings.Protect);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            Logger.Debug(() => "Configuration change was detected.");

            // Rules are disabled again only when the disabled-rules key is among the changed
            // values.
            if (e.ChangedContainsAny("assess.disabled_rules"))
            {
                _sensorsState.RuleActionMap.DisableRules(_config);
            }
            
            // Runs on every configuration change, because _config is passed to the protect manager
            // together with the protect settings.
            UpdateProtectSettings(_serverInfo?.FeatureConfig?.Features?.Protect, _tsValueSource.AppCreationSettings?.Protect);
        }

        private void UpdateProtectSettings(ProtectFeatures protectFeatures, AppProtectSettings appProtectSettings)
        {
            // If either side is null, the protect manager keeps its previous configuration.
            if (protectFeatures != null && appProtectSettings != null)
            {
                Logger.Debug(() => "Protect settings have been updated.");
                
                // The settings are rebuilt from the features on every call rather than cached.
                var protectSettings = new ProtectSettings(protectFeatures);
                _protectManager.Configure(_config, protectSettings, appProtectSettings);
            }
        }
        
        public void Dispose()
        {
            // Removes exactly the three handlers that Start added.
            _serverInfo.FeatureConfigUpdated -= ServerInfoOnFeatureConfigUpdated;
            _tsValueSource.SourceChanged -= AppCreationSettingsChanged;
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
