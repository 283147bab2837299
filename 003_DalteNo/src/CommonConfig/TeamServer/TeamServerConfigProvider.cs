using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.CommonConfig.Serialization;
using DalteNo.CommonConfig.Providers.TeamServer;


namespace DalteNo.CommonConfig.TeamServer
{
    /// <summary>
    ///  This class is a temporary bridge, and will be deprecated as we move to reading from team server 
    /// </summary>
    public class TeamServerConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Event handler for configuration changes
        /// </summary>
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// The following settings must have the feature object
        /// </summary>
        private static readonly HashSet<string> _settingsWithRequiredServer = new HashSet<string>()
        {
            "agent.logger.level",
            "assess.enable",
            "assess.stacktraces",
            "assess.sampling.enable",
            "assess.sampling.baseline",
            "assess.sampling.request_frequency",
            "assess.sampling.window_ms",
            "protect.enable",
            "protect.rules.bot-blocker.enable",
            "agent.security_logger.syslog.enable",
            "agent.security_logger.syslog.facility",
            "agent.security_logger.syslog.ip",
            "agent.security_logger.syslog.port",
            "agent.security_logger.syslog.severity_blocked",
            "agent.security_logger.syslog.severity_exploited",
            "agent.security_logger.syslog.severity_probed",
            "agent.security_logger.syslog.connection_type",
            "inventory.enable",
            "inventory.analyze_libraries",
            "inventory.inspect_database",
            "inventory.inspect_ldap",
            "inventory.inspect_web_calls"
        };

        /// <summary>
        /// The following settings must have the app security object
        /// </summary>
        private static readonly HashSet<string> _settingsWithRequiredApp = new HashSet<string>()
        {
            "assess.disabled_rules",
            "protect.rules.cmd-injection.mode",
            "protect.rules.method-tampering.mode",
            "protect.rules.path-traversal.mode",
            "protect.rules.reflected-xss.mode",
            "protect.rules.sql-injection.mode",
            "protect.rules.untrusted-deserialization.mode",
            "protect.rules.xxe.mode",
            "protect.rules.unsafe-file-upload.mode",
            "protect.rules.csrf.mode"
        };

        /// <summary>
        /// Attempts to retrieve a configuration value associated with the name, given the existing feature and app settings. 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="features"></param>
        /// <param name="appSettings"></param>
        /// <returns></returns>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // A key in the app set is only served from the app settings; if appSettings is null it
            // falls through and ends up unresolved, since no key is in both sets.
            if (_settingsWithRequiredApp.Contains(name)
                && appSettings != null)
            {
                // The mapper's result is returned as is, so a key in this set that the mapper
                // cannot fill still reports false here.
                return SettingToConfigMapper.GetAppSettingForConfigKey(name, appSettings, out value);
            }
            // Server keys need a non-null Features; with null features this provider reports the
            // key as absent rather than throwing.
            if (_settingsWithRequiredServer.Contains(name)
                && features != null)
            {
                return SettingToConfigMapper.GetServerSettingForConfigKey(name, features, out value);
            }
            // Reached for unknown names and for known names whose settings object was not passed;
            // callers then fall back to other providers.
            value = null;
            return false;
        }

       /// <summary>
       /// Sends all the config keys this implementation handles to the provided set
       /// </summary>
       /// <param name="configKeys"></param>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Adds both sets so the caller's set lists every key this provider can answer;
            // duplicates already in the set are ignored by HashSet.
            foreach (string key in _settingsWithRequiredServer)
            {
                configKeys.Add(key);
            }

            foreach (string key in _settingsWithRequiredApp)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// Does nothing; the agent feature set is reporting agent behavioral changes and the like, not configuration changes.
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

        /// <summary>
        /// Compares current and new server settings and publishes the keys that changed
        /// </summary>
        void IConfigProvider.CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // Equals is the static object.Equals, so two nulls count as equal and nothing is
            // published.
            if (!Equals(currentFeatures, newFeatures))
            {
                List<string> configKeysThatChanged = new List<string>();
                // currentFeatures must be non-null here once the features differ; a null current
                // set with a new one would throw.
                currentFeatures.IdentifyChangedKeys(newFeatures, configKeysThatChanged);
                // The event is raised only when at least one key changed, and handlers get the new
                // feature set with the list.
                if (configKeysThatChanged.Count > 0)
                    ConfigChanged?.Invoke(this, new ConfigValuesChangedEventArgs(configKeysThatChanged, newFeatures));
            }
        }

        /// <summary>
        /// Does nothing, since the server does not send updated app config settings.
        /// </summary>
        /// <param name="currentSettings"></param>
        /// <param name="newSettings"></param>
        void IConfigProvider.CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // Both branches return without effect; app setting changes are never published by this
            // provider.
            if (Equals(currentSettings, newSettings))
                return;
        }

        /// <summary>
        /// Updates the TS config. This is normally from the remote injector receiving new values
        /// </summary>
        /// <param name="values"></param>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // Don't do anything
        }

        /// <summary>
        /// This is always 0 for TS provider
        /// </summary>
        /// <returns></returns>
        public int GetConfigVersion()
        {
            // A fixed version of 0 means this provider never reports a remote injected config
            // change.
            return 0;
        }
    }
}
