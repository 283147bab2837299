/*
 * Wraps a CachingConfigProvider behind IConfig and forwards each typed lookup, change check, key
 * listing, update and version query straight to that cache. Either Initialize overload sets an
 * optional static Instance: one builds a Config around a cache, and the other stores any IConfig
 * it is given. Subscribers of ConfigChanged hear about cache changes only after
 * StartMonitoringForChanges has run, because that call attaches the handler that re-raises the
 * cache's event with this object as sender.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using DalteNo.Utilities;
using DalteNo.CommonConfig.Providers;
using DalteNo.CommonConfig.Serialization;

namespace DalteNo.CommonConfig
{
    public class Config: IConfig
    {

        #region IConfig Methods

        /// <summary>
        /// The cache is stored without a null check, so a null cache only fails later, when a
        /// lookup or other forwarded call first dereferences it.
        /// </summary>
        public Config(CachingConfigProvider configCache)
        {
            _configCache = configCache;
        }

        /// <summary>
        /// This constructor leaves _configCache null, so a subclass that uses it must override
        /// every virtual member that reads the cache.
        /// </summary>
        protected Config() { }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        [Obsolete("Usage of this field is discouraged, unless necessary. Consider using ctor injection of IConfig.")]
        public static IConfig Instance { get; private set; }
        public static IConfig Initialize(CachingConfigProvider configCache)
        {
            // Each call replaces Instance, and code that already captured the previous object
            // keeps using it.
            Instance = new Config(configCache);
            return Instance;
        }
        public static void Initialize(IConfig config)
        {
            Instance = config;
        }

        /// <summary>
        /// The cache is assigned only in the public constructor and is shared by every forwarding
        /// method below.
        /// </summary>
        private CachingConfigProvider _configCache { get; }

        public virtual string GetStringValue(string name, TeamServerMessages.Features features = null, TeamServerMessages.AppCreate.AppCreationSettings appSettings = null)
        {
            return _configCache.GetStringValue(name, features, appSettings);
        }

        public virtual int GetIntValue(string name, TeamServerMessages.Features features = null, TeamServerMessages.AppCreate.AppCreationSettings appSettings = null)
        {
            return _configCache.GetIntValue(name, features, appSettings);
        }

        public virtual bool GetBoolValue(string name, TeamServerMessages.Features features = null, TeamServerMessages.AppCreate.AppCreationSettings appSettings = null)
        {
            return _configCache.GetBoolValue(name, features, appSettings);
        }

        public virtual string[] GetStringArrayValue(string name, TeamServerMessages.Features features = null, TeamServerMessages.AppCreate.AppCreationSettings appSettings = null)
        {
            return _configCache.GetStringArrayValue(name, features, appSettings);
        }

        public virtual void StartMonitoringForChanges()
        {
            // Monitoring is started before the handler is attached, so a change the cache raises
            // in between is not forwarded.
            _configCache.StartMonitoringForChanges();
            // Each call adds one more handler, so calling this method twice raises ConfigChanged
            // twice for each cache change.
            _configCache.ConfigChanged += _configCache_ConfigChanged;
        }

        /// <summary>
        /// The cache's event arguments are passed on unchanged, and only the sender is replaced
        /// with this Config.
        /// </summary>
        private void _configCache_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            ConfigChanged?.Invoke(this, e);
        }

        public virtual void CheckForServerConfigChanges(TeamServerMessages.Features currentFeatures, TeamServerMessages.Features newFeatures)
        {
            _configCache.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public virtual void CheckForAppConfigChanges(TeamServerMessages.AppCreate.AppCreationSettings currentSettings, TeamServerMessages.AppCreate.AppCreationSettings newSettings)
        {
            _configCache.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public virtual HashSet<string> GetKeys()
        {
            return _configCache.GetConfigKeys();
        }

        // To save time, the list of settings that require restating are hard-coded
        private static readonly List<string> _settingsThatRequireIISRestart = new List<string>
        {
            "enable",
            "server.name",
            "server.environment",
            "server.tags",
            "agent.dotnet.enable_chaining",
            "agent.dotnet.enable_jit_inlining",
            "agent.dotnet.enable_transparency_checks",
            "agent.dotnet.app_pool_blacklist",
            "agent.dotnet.app_pool_whitelist",
            "agent.dotnet.enable_instrumentation_optimizations",
            "agent.dotnet.enable_clr2_analysis",
            "assess.enable_control_detection",
            "agent.dotnet.thread_analysis",
            "assess.event_detail",
            "agent.logger.log_tag_ranges",
            "agent.dotnet.web_module_whitelist"
        };

        public static bool DoesSettingRequireIISRestart(string name)
        {
            // Uses List.Contains with default string equality, so the name must match an entry
            // exactly, including case, and a null name returns false.
            return _settingsThatRequireIISRestart.Contains(name);
        }

        public virtual void PublishConfigUpdate(SerializableDictionary<string, string> values)
        {
            _configCache.UpdateConfig(values);
        }

        public virtual int GetConfigVersion(int serverVersion = 0, int appVersion = 0)
        {
            // The three versions are added together: for example, server 3, app 2 and cache 5 give
            // 10, and with the default zeros the result is just the cache's version.
            return serverVersion + appVersion + _configCache.GetConfigVersion();
        }

        #endregion IConfig Methods

        #region Private Methods

        /// <summary>
        /// Lets a subclass raise ConfigChanged itself, in the same way the cache-forwarding handler
        /// does.
        /// </summary>
        protected virtual void OnConfigChanged(ConfigValuesChangedEventArgs e)
        {
            ConfigChanged?.Invoke(this, e);
        }

        #endregion Private Methods
    }
}
