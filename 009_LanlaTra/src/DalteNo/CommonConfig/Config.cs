using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Providers;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// The main config class that's used for accessing the keys.  Delegates to
    /// a ConfigProvider for all value saving and retrieving.
    /// </summary>
    public class Config : IConfig
    {
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        private readonly CachingConfigProvider m_configCache;
        private CachingConfigProvider ConfigCache { get { return this.m_configCache; } }

        /// <summary>
        /// Allows the config to pull and cache values from different providers
        /// </summary>
        /// <param name="configCache"></param>
        public Config(CachingConfigProvider configCache)
        {
            this.m_configCache = configCache;
        }

        /// <summary>
        /// We'll forbid creating a Config instance this way for the moment.  I think
        /// using DI or creating config providers will be preferable to this ctor.
        /// </summary>
        protected Config() { }

        /// <summary>
        /// To get a string value for a key, the Config will go ask the ConfigProvider
        /// </summary>
        public virtual string GetStringValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return this.ConfigCache.GetStringValue(name, features, appSettings);
        }

        /// <summary>
        /// To get an int value for a key, the Config will go ask the ConfigProvider
        /// </summary>
        public virtual int GetIntValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return this.ConfigCache.GetIntValue(name, features, appSettings);
        }

        public virtual bool GetBoolValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return this.ConfigCache.GetBoolValue(name, features, appSettings);
        }

        public virtual string[] GetStringArrayValue(string name, Features features = null, AppCreationSettings appSettings = null)
        {
            return this.ConfigCache.GetStringArrayValue(name, features, appSettings);
        }

        public virtual void StartMonitoringForChanges()
        {
            this.ConfigCache.StartMonitoringForChanges();
            // Subscribes after monitoring starts, so a change raised during start-up is not
            // forwarded; each extra call adds another subscription and repeats every event.
            this.ConfigCache.ConfigChanged += ConfigCache_ConfigChanged;
        }

        void ConfigCache_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Copies the delegate first so a listener removed on another thread between the check
            // and the call does not leave a null to invoke.
            var handler = this.ConfigChanged;

            if (handler == null)
            {
                return;
            }

            // Re-raises with this Config as sender rather than the cache, passing the same event
            // args through.
            handler(this, e);
        }

        public virtual void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            this.ConfigCache.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public virtual void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            this.ConfigCache.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public virtual HashSet<string> GetKeys()
        {
            return this.ConfigCache.GetConfigKeys();
        }

        public virtual void PublishConfigUpdate(SerializableDictionary<String, String> values)
        {
            this.ConfigCache.UpdateConfig(values);
        }

        public virtual int GetConfigVersion(int serverVersion = 0, int appVersion = 0)
        {
            // Sums three counters, e.g. server 3, app 2 and cache 5 give 10, so a change in any
            // source shifts the total; different mixes can give the same sum.
            var totalConfigVersion = serverVersion + appVersion + this.ConfigCache.GetConfigVersion();
            return totalConfigVersion;
        }

        /// <summary>
        /// Subclasses can raise ConfigChanged directly through this without going through the
        /// cache.
        /// </summary>
        protected virtual void OnConfigChanged(ConfigValuesChangedEventArgs e)
        {
            var handler = this.ConfigChanged;

            if (handler == null)
            {
                return;
            }

            handler(this, e);
        }
    }
}
