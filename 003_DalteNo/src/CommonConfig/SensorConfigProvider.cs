using System;
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Serves settings pushed from the sensor service out of an in-memory dictionary; this provider
    /// never watches files.
    /// </summary>
    public class SensorConfigProvider : IConfigProvider
    {
        // State.
        private readonly SensorConfigDTO _sensorConfig;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public SensorConfigProvider(SensorConfigDTO sensorConfig)
        {
            _sensorConfig = sensorConfig;
        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Unlike the legacy provider, an empty string counts as present here.
            bool result = _sensorConfig.Values.TryGetValue(name, out string settingValue);
            value = settingValue;
            return result;
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in _sensorConfig.Values.Keys)
            {
                configKeys.Add(key);
            }
        }

        public void StartMonitoringForChanges()
        {
            // Do nothing, because the Watchdog doesn't run this code.
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            var changedKeys = new List<string>();
            foreach (var key in values.Keys)
            {
                // A key absent from the current config is added and reported as changed.
                if (!_sensorConfig.Values.TryGetValue(key, out string currentValue) || values[key] != currentValue)
                {
                    _sensorConfig.Values[key] = values[key];
                    changedKeys.Add(key);
                }
            }
            if (changedKeys.Count > 0)
            {
                // Only keys whose value actually differs are reported; an update with identical
                // values raises no event.
                ConfigChanged?.Invoke(this, new ConfigValuesChangedEventArgs(changedKeys));
            }
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // Nothing to do.
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // Nothing to do.
        }

        public int GetConfigVersion()
        {
            return 0; // SensorConfigProvider does not call ConfigChanged directly (ApplySensorConfig is called from
                      // old 'Authorize' response), so no need to track versions. It doesn't hurt anything to simply
                      // return the same number every time.
        }
    }
}
