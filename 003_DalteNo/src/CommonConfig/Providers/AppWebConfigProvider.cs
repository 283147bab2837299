/*
 * Reads a fixed set of application settings from the app/web configuration through an
 * IConfigurationManager, translating provider key names into setting names. GetValue tries the
 * current setting name first and falls back to a legacy name, taking the first non-empty value.
 * AddConfigKeysToSet advertises only the keys of the current map. There is no change tracking: the
 * monitoring and update methods return at once, ConfigChanged is never raised in this class, and
 * the version is always 0.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Serialization;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    public class AppWebConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Provider key to current setting name; these keys are the full set this provider
        /// advertises.
        /// </summary>
        private static Dictionary<string, string> s_appWebConfigKeys = new Dictionary<string, string>
        {
            { "application.group", "telrario.application.group" },
            { "application.name", "telrario.application.name" },
            { "application.code", "telrario.application.code" },
            { "application.tags", "telrario.application.tags" },
            { "application.version", "telrario.application.version" },
            { "inventory.tags", "telrario.inventory.tags" },
            { "assess.tags", "telrario.assess.tags" }
        };

        /// <summary>
        /// Fallback names; "application.code" has no entry here, so it resolves only from its
        /// current name.
        /// </summary>
        private static Dictionary<string, string> s_legacyAppWebConfigKeys = new Dictionary<string, string>
        {
            { "application.group", "Telrario.AppGroup" },
            { "application.name", "Telrario.AppName" },
            { "application.tags", "Telrario.AppTags" },
            { "application.version", "Telrario.AppVersion" },
            { "inventory.tags", "Telrario.LibraryTags" },
            { "assess.tags", "Telrario.FindingTags" }
        };

        private EventHandler<ConfigValuesChangedEventArgs> _ConfigChanged;

        private IConfigurationManager _configManager;

        public AppWebConfigProvider(IConfigurationManager configManager)
        {
            _configManager = configManager;
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged
        {
            add { _ConfigChanged += value; }
            remove { _ConfigChanged -= value; }
        }

        /// <summary>
        /// Adding only the current keys loses nothing, because every legacy key also appears in the
        /// current map.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in s_appWebConfigKeys.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// features and appSettings are ignored. A null or empty setting counts as absent, so with
        /// telrario.application.name empty and Telrario.AppName set to "Shop", the result is
        /// "Shop". A name in neither map yields null and false.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            bool result = s_appWebConfigKeys.TryGetValue(name, out string settingName);

            if (result)
            {
                var valueFromAppSettings = _configManager.AppSettings[settingName];

                if (string.IsNullOrEmpty(valueFromAppSettings) == false)
                {
                    value = valueFromAppSettings;
                    return true;
                }
            }

            // Also reached when the name is missing from the current map, because settingName is
            // reassigned here.
            if (s_legacyAppWebConfigKeys.TryGetValue(name, out settingName))
            {
                var valueFromAppSettings = _configManager.AppSettings[settingName];
                if (!string.IsNullOrEmpty(valueFromAppSettings))
                {
                    value = valueFromAppSettings;

                    return true;
                }
            }

            value = null;

            return false;
        }

        /// <summary>
        /// Settings are read on every GetValue call, so there is nothing to watch.
        /// </summary>
        public void StartMonitoringForChanges()
        {
            return;
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            return;
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            return;
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            return;
        }

        /// <summary>
        /// Values carry no version here, so this is always 0.
        /// </summary>
        public int GetConfigVersion()
        {
            return 0;
        }
    }
}
