/*
 * Combines an ordered list of config providers into one: a read asks each provider in turn and
 * stops at the first that has the key, while key listing, change checks, updates and monitoring go
 * to every provider in list order. Once monitoring starts, change events from any provider are
 * raised again from this object, and the version is the sum of the providers' versions.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Constants;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    public class PrioritizedConfigProvider : IConfigProvider
    {
        // This is a core set of keys which will change regardless of what features or app settings are in effect.
        private static readonly List<string> s_coreFeatureKeys = new List<string>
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
            "agent.dotnet.secret.is_unit_test_context",
        };

        private List<IConfigProvider> _configProviders;

        public PrioritizedConfigProvider(List<IConfigProvider> configProviders)
        {
            _configProviders = configProviders;
        }

        /// <summary>
        /// Earlier providers win: if providers 0 and 1 both hold server.name, provider 1 is never
        /// asked. Features and app settings pass through unchanged.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            value = null;

            for (int i = 0; i < _configProviders.Count; i++)
            {
                if( _configProviders[i].GetValue(name, out value, features, appSettings) )
                {
                    return true;
                }
            }

            // A core key reports true even when no provider has it, with value left as the last
            // provider wrote it, or null for an empty list; for example, server.environment with
            // nothing set still returns true.
            return s_coreFeatureKeys.Contains(name);
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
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
                // Subscribing after the provider has started means an event raised inside its own
                // StartMonitoringForChanges is not forwarded. Calling this method twice subscribes
                // twice and forwards each change twice.
                _configProviders[i].ConfigChanged += ConfigProviderChanged;
            }
        }

        private void ConfigProviderChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // The local copy keeps an unsubscribe between the null check and the call from
            // invoking null. Subscribers see this object as sender, not the provider that raised
            // the change.
            EventHandler<ConfigValuesChangedEventArgs> handler = ConfigChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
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

        /// <summary>
        /// Every provider gets the same dictionary; SensorConfigProvider stores its entries and
        /// TeamServerConfigProvider ignores them.
        /// </summary>
        public void UpdateConfig(SerializableDictionary<string,string> values)
        {
            for (int i = 0; i < _configProviders.Count; i++)
            {
                _configProviders[i].UpdateConfig(values);
            }
        }

        public int GetConfigVersion()
        {
            int version = 0;

            for (int i = 0; i < _configProviders.Count; i++)
            {
                // Versions 2 and 5 give 7, and so do 3 and 4, so the sum alone cannot tell which
                // provider changed.
                version += _configProviders[i].GetConfigVersion();
            }

            return version;
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;
    }
}
