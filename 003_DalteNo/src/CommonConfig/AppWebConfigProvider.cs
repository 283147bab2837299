/*
 * Resolves a fixed set of dotted config names, such as "application.name", to application settings
 * read through an IConfigurationManager. GetValue looks the name up in the current-key map first
 * and then in the legacy-key map, and returns the first non-empty setting as a string. Names in
 * neither map are never read. AddConfigKeysToSet reports only the current map's names, and these
 * include every legacy name. The change-monitoring, update and version members do nothing, and
 * GetConfigVersion always returns 0.
 */
using System;
using System.Collections.Generic;

using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    public class AppWebConfigProvider : IConfigProvider
    {
        private static Dictionary<string, string> _keyToWebConfigKeyMap = new Dictionary<string, string>()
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
        /// Fallback setting keys, read only when the current key is missing or empty.
        /// "application.code" has no entry here, so it resolves only from
        /// "telrario.application.code".
        /// </summary>
        private static Dictionary<string, string> _keyToLegacyWebConfigKeyMap = new Dictionary<string, string>()
        {
            { "application.group", "Telrario.AppGroup" },
            { "application.name", "Telrario.AppName" },
            { "application.tags", "Telrario.AppTags" },
            { "application.version", "Telrario.AppVersion" },
            { "inventory.tags", "Telrario.LibraryTags" },
            { "assess.tags", "Telrario.FindingTags" }
        };

        private IConfigurationManager _configManager;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public AppWebConfigProvider(IConfigurationManager configManager)
        {
            this._configManager = configManager;
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in _keyToWebConfigKeyMap.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// The features and appSettings arguments are ignored. For example, "assess.tags" reads
        /// "telrario.assess.tags"; if that is null or empty it reads "Telrario.FindingTags"; if
        /// that is also empty, the result is false with a null value.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // first, try the key we've been using
            if (_keyToWebConfigKeyMap.TryGetValue(name, out string webConfigKey))
            {
                string configValue = _configManager.AppSettings[webConfigKey];
                // An empty setting counts as unset, so an empty current key still lets a filled
                // legacy key win.
                if (!string.IsNullOrEmpty(configValue))
                {
                    value = configValue;
                    return true;
                }
            }

            // next, fall back to the legacy key
            if (_keyToLegacyWebConfigKeyMap.TryGetValue(name, out webConfigKey))
            {
                string configValue = _configManager.AppSettings[webConfigKey];
                if (!string.IsNullOrEmpty(configValue))
                {
                    value = configValue;
                    return true;
                }
            }

            value = null;
            return false;
        }

        public void StartMonitoringForChanges()
        {
            // not applicable for this config provider
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // not applicable for this config provider
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // not applicable for this config provider
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // not applicable for this config provider
        }

        public int GetConfigVersion()
        {
            // not applicable for this config provider
            return 0;
        }
    }
}
