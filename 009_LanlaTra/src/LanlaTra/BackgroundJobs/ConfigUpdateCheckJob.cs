/*
 * Periodically asks the message service for a newer sensor configuration and applies it to the
 * running sensors. The constructor registers CheckForConfigUpdate as the job delegate. That method
 * adds up the elapsed milliseconds it is given and, once more than a minute has built up, requests
 * an update against the last applied version. An update flagged ShouldUpdate goes to UpdateConfig,
 * which publishes the raw values, refreshes exclusions and disabled rules when app creation
 * settings changed, reconfigures protect and data masking, and records the new version.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Client;
using LanlaTra.Configurations;
using LanlaTra.Exclusions;
using LanlaTra.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;

namespace LanlaTra.BackgroundJobs
{
    public class ConfigUpdateCheckJob : SimpleSensorBackgroundJob
    {
        /// <summary>
        /// Milliseconds accumulated since the last poll; reset to zero after every poll attempt,
        /// whether or not it succeeded.
        /// </summary>
        private int _configUpdateCheckElapsedMs;
        /// <summary>
        /// Version last applied by UpdateConfig and sent with each poll; it stays 0 until the first
        /// update is applied.
        /// </summary>
        private int _configVersion;
        private readonly TimeSpan _configUpdateCheckInterval = new TimeSpan(0, 1, 0); // 1 min
        private readonly SensorsInitState _sensorsState;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectManager _protectManager;

        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IConfiguration _config;
        private readonly IMessageClient _messageClient;
        private readonly ISensorsConfigurationPublisher _sensorsConfigurationPublisher;

        public ConfigUpdateCheckJob(SensorsInitState sensorsState,
                                    IExclusionManager exclusionManager,
                                    IProtectManager protectManager,
                                    IDataMaskingManager dataMaskingManager,
                                    IConfiguration config,
                                    IMessageClient messageClient,
                                    ISensorsConfigurationPublisher configurationPublisher) : base(SensorBackgroundJobType.ConfigUpdateCheck)
        {
            _sensorsState = sensorsState;
            _exclusionManager = exclusionManager;
            _protectManager = protectManager;
            _dataMaskingManager = dataMaskingManager;
            _config = config;
            _messageClient = messageClient;
            _sensorsConfigurationPublisher = configurationPublisher;
            DelegateMethod = CheckForConfigUpdate;
        }

        private void CheckForConfigUpdate(int elapsedMs)
        {
            // The comparison against 60000 ms is strict, and the tick that crosses the threshold
            // is only added, not acted on. With 1000 ms ticks the counter reaches 61000 on tick 61
            // and the poll runs on tick 62, whose elapsed time is discarded.
            if (_configUpdateCheckElapsedMs > _configUpdateCheckInterval.TotalMilliseconds)
            {
                var app = _sensorsState.Application;
                SensorConfigUpdateDTO configUpdate = _messageClient.GetConfigUpdate(app, _configVersion);

                if (configUpdate != null)
                {
                    if (configUpdate.ShouldUpdate)
                    {
                        Logging.LogInfo(() => $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: New config received. Version: {configUpdate.ConfigVersion}, Should update: True.");
                        UpdateConfig(configUpdate);
                    }
                    else
                    {
                        Logging.LogDebug(() => $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: New config received. Version: {configUpdate.ConfigVersion}, Should update: False");
                    }
                }
                else
                {
                    Logging.LogWarning(() => $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: Error getting config update from service.");
                }

                // Reset even when the service returned null, so a failed request is retried only
                // after another full interval.
                _configUpdateCheckElapsedMs = 0;
            }
            else
            {
                _configUpdateCheckElapsedMs += elapsedMs;
            }
        }

        /// <summary>
        /// Applies a configuration update received from the service.
        /// </summary>
        public void UpdateConfig(SensorConfigUpdateDTO newConfigMessage)
        {
            if (!newConfigMessage.ShouldUpdate)
            {
                return;
            }

            var update = newConfigMessage.UpdatedSettings;
            if (update == null)
            {
                return;
            }

            Logging.LogDebug(() => "A message to update the sensors runtime configurations is currently being processed.");

            foreach (var valueKeyPair in newConfigMessage.UpdatedSettings.Values)
            {
                Logging.LogDebug(() => "Received: " + valueKeyPair.Key + ": [" + valueKeyPair.Value + "].");
            }

            _sensorsConfigurationPublisher.PublishUpdate(update.Values);

            // object.Equals copes with either side being null; when the settings match,
            // exclusions, stored settings and disabled rules are left as they are.
            if (!Equals(_sensorsState.AppCreationSettings, update.AppCreationSettings))
            {

                if (!update.AppCreationSettings.Exclusions.Equals(_sensorsState.AppCreationSettings.Exclusions))
                {
                    // Update assess/protect exclusion information only if they are different.
                    _exclusionManager.Initialize(update.AppCreationSettings.Exclusions);
                    Logging.LogInfo(() => "Exclusion settings have been updated.");
                }

                // Stored before DisableRules so that call works from the new settings now held in
                // the state.
                _sensorsState.AppCreationSettings = update.AppCreationSettings;

                _sensorsState.RuleActionMap.DisableRules(_config, _sensorsState.AppCreationSettings);
            }

            // Protect and data masking are reconfigured on every applied update, whether or not
            // app creation settings changed.
            _protectManager.Configure(_config, update.Protect, update.AppCreationSettings);

            _dataMaskingManager.Initialize(newConfigMessage.UpdatedSettings.AppCreationSettings.DataMaskingSettings);

            // The version advances only after every step above has finished; if one throws, the
            // old version stays and is sent again on the next poll.
            _configVersion = newConfigMessage.ConfigVersion;

            Logging.LogDebug(() => GetLogMessage());
        }

        private string GetLogMessage()
        {
            return $"The runtime configuration update has completed successfully, the current config version is {_configVersion}.";
        }

    }
}
