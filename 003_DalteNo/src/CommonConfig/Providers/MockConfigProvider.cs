using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// In-memory provider for tests. Callers fill Values directly, and UpdateConfig reports which
    /// existing keys changed through ConfigChanged.
    /// </summary>
    public class MockConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Event raised when config values are modified (as opposed to the config file being changed on
        /// disk but values not being  changed)
        /// </summary>
        public event System.EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// The config values held by this provider.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Values { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MockConfigProvider()
        {
            // Starts empty, so GetValue returns false for every key until a test adds entries.
            Values = new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// Adds all of the config values key strings to a Set.
        /// Example: HashSet<string> configKeys = new HashSet<string>();
        ///          _provider.AddConfigKeysToSet(configKeys);
        /// </summary>
        /// <param name="configKeys">HashSet of type string which we will add keys to</param>
        public void AddConfigKeysToSet(System.Collections.Generic.HashSet<string> configKeys)
        {
            var it_Values = Values.Keys.GetEnumerator();
            while (it_Values.MoveNext())
            {
                var arg = it_Values.Current;
                configKeys.Add(arg);
            }
        }

        /// <summary>
        /// A method to get a config value based on its key name
        /// </summary>
        /// <param name="name">The fully qualified (can be relative) config key name.</param>
        /// <param name="value">Holds the optional reference to the field to receive the fetched value.</param>
        /// <param name="features">Optional set of features.</param>
        /// <param name="appSettings">Optional app settings.</param>
        /// <returns>True if configuration value provided</returns>
        public bool GetValue(string name, out object value, DalteNo.TeamServerMessages.Features features = null, DalteNo.TeamServerMessages.AppCreationSettings appSettings = null)

        {
            if (Values.TryGetValue(name, out string valString))
            {
                value = valString;
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void StartMonitoringForChanges()
        {
            return;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="newFeatures"> The new features that we will pass to the agent. We are ignoring them here
        /// though.
        /// </param>
        /// 
        /// <param name="currentFeatures"></param>
        public void CheckForServerConfigChanges(DalteNo.TeamServerMessages.Features currentFeatures, DalteNo.TeamServerMessages.Features newFeatures)
        {
            return;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="newSettings">Ignored.</param>
        /// <param name="currentSettings">Ignored.</param>
        public void CheckForAppConfigChanges(DalteNo.TeamServerMessages.AppCreationSettings currentSettings, DalteNo.TeamServerMessages.AppCreationSettings newSettings)
        {
            return;
        }

        /// <summary>
        /// Updates the config values with new values provided.
        /// </summary>
        /// <param name="values">new config values</param>
        public void UpdateConfig(DalteNo.CommonConfig.Serialization.SerializableDictionary<string, string> values)
        {
            List<string> keysUpdated = new List<string>();

            foreach (string key in values.Keys)
            {
                // Only keys that already exist are updated, and any new keys in the incoming
                // values are ignored. The string comparison is by value, so an identical value is
                // not counted as a change.
                if (Values.ContainsKey(key) && values[key] != Values[key])
                {                    
                    Values[key] = values[key];
                    keysUpdated.Add(key);
                }
            }

            // The event is raised at most once per call and lists every changed key. It is not
            // raised when nothing differed. The second argument is always null here.
            if (keysUpdated.Count > 0)
            {
                ConfigChanged?.Invoke(this, new ConfigValuesChangedEventArgs(keysUpdated, null));
            }
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <returns>Always zero</returns>
        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
