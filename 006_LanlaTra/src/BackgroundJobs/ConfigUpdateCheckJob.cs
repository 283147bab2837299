/*
 * Polls the service for a newer runtime configuration and applies it while the app is running.
 * CheckForConfigUpdate adds up the elapsed time passed in by the background thread; once more than
 * a minute has built up, it asks for an update against the last applied version. UpdateConfig
 * applies the update in this order: it publishes the raw setting values, rebuilds exclusions if
 * they changed, and stores new app creation settings and rule state. It then reconfigures protect
 * and data masking and finally records the version. _configVersion stays 0 until the first update
 * is applied.
 */
using System;
using DalteNo.Configurations;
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
        /// Milliseconds built up since the last poll; reset to 0 after every poll attempt, whether
        /// it succeeded or not.
        /// </summary>
        private int _timeSinceLastCheck;
        /// <summary>
        /// Version sent with each poll; it advances only when UpdateConfig reaches its end.
        /// </summary>
        private int _configVersion;
        private readonly TimeSpan _checkInterval = new TimeSpan(0, 1, 0);
        private readonly SensorsInitState _sensorsState;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectManager _protectManager;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly IConfiguration _config;
        private readonly IMessageClient _messageClient;
        private readonly ISensorsConfigurationPublisher _configurationPublisher;

        public ConfigUpdateCheckJob(SensorsInitState sensorsState, IExclusionManager exclusionManager, IProtectManager protectManager,
            IDataMaskingManager dataMaskingManager, IConfiguration config, IMessageClient messageClient,
            ISensorsConfigurationPublisher configurationPublisher) : base(SensorBackgroundJobType.ConfigUpdateCheck)
        {
            _sensorsState = sensorsState;
            _exclusionManager = exclusionManager;
            _protectManager = protectManager;
            _dataMaskingManager = dataMaskingManager;
            _config = config;
            _messageClient = messageClient;
            _configurationPublisher = configurationPublisher;
            DelegateMethod = CheckForConfigUpdate;
        }

        /// <summary>
        /// To be called on the background thread.  Keeps track of time and checks or an
        /// updates to the sensors runtime config
        /// </summary>
        /// <param name="elapsedMs"></param>
        private void CheckForConfigUpdate(int elapsedMs)
        {
            // The test is strictly greater, and a polling tick does not add its own elapsed time.
            // With steady 1000 ms ticks the total must reach 61000 before a poll, so polls come
            // about every 62 ticks.
            if (_timeSinceLastCheck > _checkInterval.TotalMilliseconds)
            {
                // The last applied version goes with the request, and a null reply is treated as a
                // failed request.
                var configUpdateMsg = _messageClient.GetConfigUpdate(_sensorsState.Application, _configVersion);
                if (configUpdateMsg != null)
                {
                    if (configUpdateMsg.ShouldUpdate)
                    {
                        Logging.LogInfo(() =>
                            $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: New config received. Version: {configUpdateMsg.ConfigVersion}, Should update: {true}.");
                        UpdateConfig(configUpdateMsg);
                    }
                    else
                    {
                        Logging.LogDebug(() =>
                            $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: New config received. Version: {configUpdateMsg.ConfigVersion}, Should update: {false}");
                    }
                }
                else
                {
                    Logging.LogWarning(() =>
                        $"{nameof(ConfigUpdateCheckJob)}.{nameof(CheckForConfigUpdate)}: Error getting config update from service.");

                }

                // The counter is reset even after a failed request, so a service error waits a
                // full interval before the next try.
                _timeSinceLastCheck = 0;
            }
            else
            {
                _timeSinceLastCheck += elapsedMs;
            }
        }

        /// <summary>
        /// Updates our configuration settings mid appDomain instance.  This can change the behavior
        /// of all detection for the sensor..
        /// </summary>
        /// <param name="newConfigMessage"></param>
        public void UpdateConfig(SensorConfigUpdateDTO newConfigMessage)
        {
            // Direct callers are guarded too: a message without ShouldUpdate or without settings
            // changes nothing, not even the stored version.
            if (!newConfigMessage.ShouldUpdate || newConfigMessage.UpdatedSettings == null)
            {
                return;
            }

            Logging.LogDebug(() =>
            {
                return "A message to update the sensors runtime configurations is currently being processed.";
            });

            foreach (var configPair in newConfigMessage.UpdatedSettings.Values)
            {
                Logging.LogDebug(() => "Received: " + configPair.Key + ": [" + configPair.Value + "].");
            }

            var updatedSettings = newConfigMessage.UpdatedSettings;
            
            // First, let's update the config store...
            _configurationPublisher.PublishUpdate(updatedSettings.Values);

            // Now update the sensor settings
            if (!Equals(_sensorsState.AppCreationSettings, updatedSettings.AppCreationSettings))
            {
                // shutoff any now excluded rules only when the exclusions have changed
                if (!updatedSettings.AppCreationSettings.Exclusions.Equals(_sensorsState.AppCreationSettings.Exclusions))
                {
                    // Exclusions are rebuilt only when the new set differs from the current one by
                    // its own Equals; otherwise the existing exclusion state is kept.
                    _exclusionManager.Initialize(updatedSettings.AppCreationSettings.Exclusions);
                    Logging.LogInfo(() => "Exclusion settings have been updated.");
                }
                // The new settings must be stored before DisableRules runs, which receives them
                // from the state.
                _sensorsState.AppCreationSettings = updatedSettings.AppCreationSettings;
                _sensorsState.RuleActionMap.DisableRules(_config, _sensorsState.AppCreationSettings);
            }

            // and the protect
            _protectManager.Configure(_config, updatedSettings.Protect, updatedSettings.AppCreationSettings);

            // Protect and data masking are reapplied on every accepted update, even when the app
            // creation settings compared equal.
            _dataMaskingManager.Initialize(newConfigMessage.UpdatedSettings.AppCreationSettings.DataMaskingSettings);

            // The version is stored last, so if any step above throws, the old version stays in
            // place for the next poll.
            _configVersion = newConfigMessage.ConfigVersion;
            Logging.LogDebug(() =>
                $"The runtime configuration update has completed successfully, the current config version is {_configVersion}.");
        }
    }
}
