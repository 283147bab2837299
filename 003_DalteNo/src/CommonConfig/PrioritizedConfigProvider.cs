using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using System;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Combines several sources. A lookup returns the first match in list order. Updates, change
    /// checks and monitoring go to every source.
    /// </summary>
    public class PrioritizedConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Index 0 has the highest priority. The list is kept as passed, not copied, so later
        /// changes the caller makes to it change lookups.
        /// </summary>
        List<IConfigProvider> _configProviders;

        // list of config values that it is OK to NOT have some config provider return a value so that the value in the config is not overwritten by the null value.  
        // Null values for any other key will just return that that the provider didn't have a match.  If no provider returns a match then it is an error that gets reported in the logs.
        private static readonly List<string> _ignoreNullValueList = new List<string>()
        {
            "agent.dotnet.app_pool_whitelist",
            "agent.dotnet.app_pool_blacklist",
            "agent.dotnet.application_whitelist",
            "agent.dotnet.application_blacklist",
            "api.tls_versions",
            "api.proxy.url",
            "api.proxy.auth_type",
            "api.proxy.user",
            "api.proxy.pass",
            "server.name",
            "server.environment",
            "application.code",
            "application.tags",
            "inventory.tags",
            "assess.tags",
            "application.name",
            "application.version",
            "application.group",
            "application.metadata",
            "assess.disabled_rules",
            "agent.security_logger.level",
            "agent.security_logger.syslog.ip",
            // secrets that are optional
            "agent.dotnet.secret.protect_rules_embeddedassembly",
            "agent.dotnet.secret.protect_cmdinjection_keywordsoverride",
            "agent.dotnet.secret.protect_cmdinjection_patternsoverride",
            "agent.dotnet.secret.protect_pathtraversal_patternsoverride",
            "agent.dotnet.secret.protect_pathtraversal_keywordsoverride",
            "agent.dotnet.secret.protect_sqlinjection_keywordsoverride",
            "agent.dotnet.secret.protect_sqlinjection_patternsoverride",
            "agent.dotnet.secret.protect_xss_keywordsoverride",
            "agent.dotnet.secret.protect_xss_patternsoverride",
            "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride",
            "agent.dotnet.secret.protect_unsafefileupload_patternsoverride",
            "agent.dotnet.secret.protect_botblocking_patternsoverride",
            "agent.dotnet.secret.is_unit_test_context" // used when running unit tests of the agent to identify that settings should be for tests and not come from the config file.
        };

        public PrioritizedConfigProvider(List<IConfigProvider> configProviders)
        {
            _configProviders = configProviders;
        }

        /// <summary>
        /// True means either a source matched or the key is optional. In the optional case, value
        /// is null, so callers must handle true with null.
        /// </summary>
        public bool GetValue(string name, out object value, DalteNo.TeamServerMessages.Features features = null, AppCreationSettings appSettings = null)
        {
            value = null;   // in case we don't get a match.  Then the default null value should be important
            for (int i = 0; i < _configProviders.Count; i++)
            {
                // Sources after the first match are never asked, even if they hold a different
                // value.
                if (_configProviders[i].GetValue(name, out value, features, appSettings))
                {
                    return true;    // call above set the value to something already, so stop asking other providers for this same config setting
                }
            }

            // Exact, case-sensitive match against the optional keys.
            if (_ignoreNullValueList.Contains(name))
            {
                // a non matching provider did nto find a match but this is OK.  All these config values can be empty.
                return true;
            }
            return false; // we didn't find a match from any provider
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Every source adds its keys, so the set is the union across all sources.
            for (int i = 0; i < _configProviders.Count; i++)
            {
                 _configProviders[i].AddConfigKeysToSet(configKeys);
            }
        }

        public void StartMonitoringForChanges()
        {
            for (int i = 0; i < _configProviders.Count; i++)
            {
                _configProviders[i].StartMonitoringForChanges();
                // Each call adds another handler. Calling this twice would forward each change
                // twice.
                _configProviders[i].ConfigChanged += ConfigProvider_ConfigChanged;
            }
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        private void ConfigProvider_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Re-raised with this object as sender, so listeners see the combined provider rather
            // than the inner source. Nothing happens when there are no listeners.
            ConfigChanged?.Invoke(this, e);
        }

        /// <summary>
        /// This will be called when the config for the app has changed.
        /// </summary>
        public void CheckForServerConfigChanges(DalteNo.TeamServerMessages.Features currentFeatures, DalteNo.TeamServerMessages.Features newFeatures)
        {
            // Every source sees the change, not only the highest-priority one.
            for (int i = 0; i < _configProviders.Count; i++)
            {
                _configProviders[i].CheckForServerConfigChanges(currentFeatures, newFeatures);
            }
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            for (int i = 0; i < _configProviders.Count; i++)
            {
                _configProviders[i].CheckForAppConfigChanges(currentSettings, newSettings);
            }
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            for (int i = 0; i < _configProviders.Count; i++)
            {
                _configProviders[i].UpdateConfig(values);
            }
        }

        public int GetConfigVersion()
        {
            int version = 0;
            for (int i=0; i < _configProviders.Count; i ++)
            {
                // Sum across sources. For example, versions 3, 0 and 2 give 5, so an increase in
                // any source changes the total.
                version += _configProviders[i].GetConfigVersion();
            }
            return version;
        }
    }
}
