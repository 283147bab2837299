/*
 * Serves config values from a sensor config DTO's string dictionary and ignores features and app
 * settings. UpdateConfig overwrites entries in that same dictionary and raises ConfigChanged with
 * the keys whose values differed.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Serialization;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    public class SensorConfigProvider : IConfigProvider
    {
        /// <summary>
        /// This is the caller's DTO itself, not a copy: UpdateConfig writes into its Values, so any
        /// other holder of the DTO sees the new values.
        /// </summary>
        private readonly SensorConfigDTO _initial;

        public SensorConfigProvider(SensorConfigDTO sensorConfig)
        {
            _initial = sensorConfig;
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach( string key in _initial.Values.Keys )
            {
                configKeys.Add(key);
            }
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {

        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {

        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            string val;
            // On a miss val is null, so value is null and the method returns false.
            bool rc = _initial.Values.TryGetValue(name, out val);
            value = val;
            return rc;
        }

        public void StartMonitoringForChanges()
        {

        }

        /// <summary>
        /// A key absent from the initial values is added and reported as changed.
        /// </summary>
        public void UpdateConfig(SerializableDictionary<string,string> values)
        {
            List<string> changedKeys = new List<string>();

            foreach (string key in values.Keys)
            {
                // Plain string comparison: a current "info" and a new "debug" marks the key
                // changed, the same "info" leaves it out, and an absent key is always added.
                if (!_initial.Values.TryGetValue(key, out string currentValue) || values[key] != currentValue)
                {
                    _initial.Values[key] = values[key];
                    changedKeys.Add(key);
                }
            }

            if (changedKeys.Count > 0 && ConfigChanged != null)
            {
                // The second argument is null, whereas TeamServerConfigProvider passes the new
                // features; nothing is raised when no value differed.
                ConfigChanged(this, new ConfigValuesChangedEventArgs(changedKeys, null));
            }
        }

        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
