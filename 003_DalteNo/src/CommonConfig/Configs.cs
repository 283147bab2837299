/*
 * Gives the rest of the library config reads and change notifications by passing every call to the
 * CachingConfigProvider supplied at construction. The typed getters pass the name and the optional
 * Features and AppCreationSettings straight through, so the caching and parsing rules live in the
 * provider. Once StartMonitoringForChanges has run, change events raised by the provider are
 * re-raised from this object. ConfigValuesChangedEventArgs carries the changed keys, and
 * optionally a feature set, for those events.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using System;
using DalteNo.CommonConfig.Providers;
using DalteNo.CommonConfig.Serialization;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Abstraction of values set for library as a whole.
    /// </summary>
    public class Config : IConfig
    {
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;
        /// <summary>
        /// Only the public constructor sets this. The protected constructor leaves it null, so a
        /// subclass built that way must override every member it calls.
        /// </summary>
        private readonly CachingConfigProvider _configCache;

        public Config(CachingConfigProvider configCache)
        {
            _configCache = configCache;
        }

        // For Mocking
        protected Config()
        {
        }

        private CachingConfigProvider ConfigurationCache => _configCache;

        public virtual string GetStringValue(string name, Features features = null,
            AppCreationSettings appSettings = null)
        {
            return ConfigurationCache.GetStringValue(name, features, appSettings);
        }

        public virtual int GetIntValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return ConfigurationCache.GetIntValue(name, features, appSettings);
        }

        public virtual bool GetBoolValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return ConfigurationCache.GetBoolValue(name, features, appSettings);
        }

        public virtual string[] GetStringArrayValue(string name, Features features = null,
            AppCreationSettings appSettings = null)
        {
            return ConfigurationCache.GetStringArrayValue(name, features, appSettings);
        }

        public virtual void StartMonitoringForChanges()
        {
            // start monitoring for changes
            ConfigurationCache.StartMonitoringForChanges();

            // subscribe to change notification and pass forward
            ConfigurationCache.ConfigChanged += (_, e) =>
            {
                ConfigChanged?.Invoke(this, e);
            };
        }

        public virtual void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            ConfigurationCache.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public virtual void CheckForAppConfigChanges(AppCreationSettings currentSettings,
            AppCreationSettings newSettings)
        {
            ConfigurationCache.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public virtual HashSet<string> GetKeys()
        {
            return ConfigurationCache.GetConfigKeys();
        }

        public virtual void PublishConfigUpdate(SerializableDictionary<string, string> values)
        {
            ConfigurationCache.UpdateConfig(values);
        }

        public virtual int GetConfigVersion(int serverVersion = 0, int appVersion = 0)
        {
            // The result is a plain sum of the three versions. For example, server 3, app 2 and
            // provider 5 give 10. Both arguments default to 0, so a call with no arguments returns
            // the provider version alone.
            return serverVersion + appVersion + ConfigurationCache.GetConfigVersion();
        }

        protected virtual void OnConfigChanged(ConfigValuesChangedEventArgs e)
        {
            // Lets a subclass raise ConfigChanged directly, without going through the provider.
            ConfigChanged?.Invoke(this, e);
        }
    }

    public class ConfigValuesChangedEventArgs : EventArgs
    {
        public List<string> ChangedValueKeys { get; private set; }
        public Features Features { get; private set; }

        /// <summary>
        /// features defaults to null, so Features stays null for events that carry no feature set.
        /// </summary>
        public ConfigValuesChangedEventArgs(List<string> changedValueKeys, Features features = null)
        {
            ChangedValueKeys = changedValueKeys;
            Features = features;
        }
    }
}
