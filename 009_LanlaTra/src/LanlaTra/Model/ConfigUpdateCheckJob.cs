/*
 * Polls a message client about once a minute for a sensor configuration update and applies it. The
 * base job calls DoConfigUpdate with the milliseconds since its last call, and the job adds these
 * up until the total passes one minute, then asks the service for a new config, passing the
 * version it last applied. UpdateConfig publishes the new values and reinitializes exclusions only
 * when they changed. It then replaces the stored app creation settings and disables rules,
 * reconfigures protect and data masking, and records the new version. That version is sent with
 * the next poll, and configVersion starts at the int default of 0.
 */
using System;
using LanlaTra.Client;
using LanlaTra.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Jobs;
using LanlaTra.Sensors.Loggers;
using DalteNo.CommonConfig;
using DalteNo.Logs;

namespace LanlaTra.Model
{
    public class ConfigUpdateCheckJob : SimpleSensorBackgroundJob
    {
        /// <summary>
        /// Running total of reported milliseconds since the last poll; it is reset to 0 after every
        /// poll attempt, whether or not the fetch succeeded.
        /// </summary>
        private int millisecondsElapsed = 0;
        /// <summary>
        /// Despite its name this is a TimeSpan of one minute (0 h, 1 min, 0 s), compared through
        /// TotalMilliseconds, so the threshold is 60000.
        /// </summary>
        private readonly TimeSpan MillisecondsTillCheck = new TimeSpan(0, 1, 0);
        /// <summary>
        /// Version sent with each poll; it changes only at the end of a completed UpdateConfig.
        /// </summary>
        private int configVersion;
        private readonly SensorsInitState SensorsState;
        private readonly IExclusionManager exclusionManager;
        private readonly IProtectManager protectManager;
        private readonly IDataMaskingManager dataMaskingManager;
        private readonly IConfig _config;
        private readonly IMessageClient messageClient;

        public ConfigUpdateCheckJob(SensorsInitState sensorsState, IExclusionManager exclusionManager, IProtectManager protectManager, IDataMaskingManager dataMaskingManager, IConfig config, IMessageClient messageClient) : base(SensorBackgroundJobType.ConfigUpdateCheck)
        {
            SensorsState = sensorsState;
            this.exclusionManager = exclusionManager;
            this.protectManager = protectManager;
            this.dataMaskingManager = dataMaskingManager;
            this._config = config;
            this.messageClient = messageClient;
            // Hands DoConfigUpdate to the base job as the delegate it runs.
            DelegateMethod = DoConfigUpdate;
        }

        private void DoConfigUpdate(int millisecondsSinceLastCheck)
        {
            // The test comes before the interval is added, so the poll lands one call after the
            // total passes 60000: with 10000 ms ticks the total reaches 60000 after six calls,
            // reaches 70000 on the seventh, and the eighth call polls and drops its own interval.
            if (millisecondsElapsed > MillisecondsTillCheck.TotalMilliseconds)
            {
                var configUpdate = messageClient.GetConfigUpdate(SensorsState.Application, configVersion);
                if (configUpdate != null)
                {
                    if (configUpdate.ShouldUpdate)
                    {
                        Logging.LogInfo(() => $"New config received. Version: {configUpdate.ConfigVersion}, Should update: {configUpdate.ShouldUpdate}.");
                        UpdateConfig(configUpdate);
                    }
                    else
                    {
                        Logging.LogDebug(() => $"New config received.  Version: {configUpdate.ConfigVersion}, Should update: {configUpdate.ShouldUpdate}");
                    }
                }
                else
                {
                    // A null reply is treated as a failed fetch; the counter still resets below,
                    // so the next attempt waits another minute.
                    Logging.LogError("Error getting config update from service.");
                }

                millisecondsElapsed = 0;
            }
            else
            {
                millisecondsElapsed += millisecondsSinceLastCheck;
            }
        }

        /// <summary>
        /// Public, so a message can also be applied directly; it returns early without changing
        /// configVersion when ShouldUpdate is false or UpdatedSettings is null.
        /// </summary>
        public void UpdateConfig(Common.SensorsMessages.SensorConfigUpdateDTO newConfigMessage)
        {
            if (!newConfigMessage.ShouldUpdate)
            {
                return;
            }
            var newSettings = newConfigMessage.UpdatedSettings;
            if (newSettings == null)
            {
                return;
            }

            Logging.LogDebug(() => "A message to update the sensors runtime configurations is currently being processed.");
            foreach (var newSetting in newConfigMessage.UpdatedSettings.Values)
            {
                Logging.LogDebug(() => "Received: " + newSetting.Key + ": ["+ newSetting.Value+ "].");
            }

            // All values are published before the app creation settings are compared.
            _config.PublishConfigUpdate(newSettings.Values);
            // The static object.Equals is true when both are null and false when only one is,
            // otherwise it defers to the instance Equals.
            if (!object.Equals(SensorsState.AppCreationSettings, newSettings.AppCreationSettings))
            {
                if (!newSettings.AppCreationSettings.Exclusions.Equals(SensorsState.AppCreationSettings.Exclusions))
                {
                    exclusionManager.Initialize(newSettings.AppCreationSettings.Exclusions);
                    Logging.LogInfo(() => "Exclusion settings have been updated.");
                }
                // The state is replaced before DisableRules so that call sees the new settings.
                SensorsState.AppCreationSettings = newSettings.AppCreationSettings;
                SensorsState.RuleActionMap.DisableRules(_config, SensorsState.AppCreationSettings);
            }

            // Protect and data masking are reconfigured on every applied update, even when the app
            // creation settings did not change.
            protectManager.Configure(_config, newSettings.Protect, newSettings.AppCreationSettings);
            dataMaskingManager.Initialize(
                newConfigMessage.UpdatedSettings.AppCreationSettings.DataMaskingSettings);
            // Reached only if every step above completed without throwing, so a failed apply
            // leaves the old version to be sent again.
            configVersion = newConfigMessage.ConfigVersion;
            Logging.LogDebug(() => $"The runtime configuration update has completed successfully, the current config version is {configVersion}.");
        }
    }
}
