/*
 * Reads agent settings from the appSettings section of the process's legacy .config file and
 * translates standard dotted config names into legacy keys through LegacyKeyMapping.Map. A few
 * names are instead derived from a legacy value. StartMonitoringForChanges watches the file named
 * by the APP_CONFIG_FILE domain data. On each write, OnConfigFileChanged snapshots appSettings,
 * reloads the section through RefreshConfiguration, diffs old against new, bumps the local version
 * counter and raises ConfigChanged with the mapped standard names. The counter and the handler
 * delegate are the state shared between that watcher callback and callers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using DalteNo.CommonConfig.Constants;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Logs;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Config provider for Version 1 of the agent configuration.
    /// </summary>
    public class LegacyConfigProvider : IConfigProvider
    {
        private readonly IConfigurationManager configManager;
        private readonly IFileWatcher fileWatcher;
        private readonly IFile file;
        /// <summary>
        /// Starts at 0 and is incremented once per file change that altered at least one
        /// appSettings key; GetConfigVersion returns it.
        /// </summary>
        private int localVersionCount;
        /// <summary>
        /// Backing delegate for ConfigChanged, invoked only from OnConfigFileChanged.
        /// </summary>
        private EventHandler<ConfigValuesChangedEventArgs> listenerEventHandler;

        public LegacyConfigProvider(IConfigurationManager configManager, IFile file, IFileWatcher fileWatcher)
        {
            this.configManager = configManager;
            this.fileWatcher = fileWatcher;
            this.file = file;

            // A missing file is only logged here; nothing throws, and StartMonitoringForChanges
            // checks for the file again itself.
            string configFilePath = (AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE") as string);
            if (!file.Exists(configFilePath))
            {
                Logging.LogInfo(() => $"Legacy config file not found at:{configFilePath}");
            }
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged
        {
            add { listenerEventHandler += value; }
            remove { listenerEventHandler -= value; }
        }

        /// <summary>
        /// Four names are special-cased before the generic mapping, so the out value is a bool in
        /// some branches and a string in others; the return value tells whether a setting was
        /// found.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Special Handling
            if (name == "agent.auto_update.enable")
            {
                var legacyKeyValue = configManager.AppSettings.Get("AutoUpdateBehavior");

                string legacyConfigAutoUpdateEnableValue;
                // Any value other than exactly "Disabled", including null when the key is absent,
                // yields "true", so this branch always reports the setting as found.
                switch (legacyKeyValue)
                {
                    case "Disabled":
                        legacyConfigAutoUpdateEnableValue = "false";
                        break;
                    default:
                        legacyConfigAutoUpdateEnableValue = "true";
                        break;
                }

                value = legacyConfigAutoUpdateEnableValue;
                return true;
            }

            if (name == "agent.dotnet.enable_jit_inlining")
            {
                // The legacy key is the negation, so DisableJitInlining "true" gives false; a
                // missing or unparseable value reports not found.
                if (bool.TryParse(configManager.AppSettings.Get("DisableJitInlining"), out bool bValue))
                {
                    value = !bValue;
                    return true;
                }
                else
                {
                    value = null;
                    return false;
                }
            }
            if (name == "api.proxy.enable")
            {
                // Only the presence of ProxyAddress matters; an empty or absent address returns
                // false with value false.
                if (string.IsNullOrEmpty(configManager.AppSettings.Get("ProxyAddress")))
                {
                    value = false;
                    return false;
                }
                else
                {
                    value = true;
                    return true;
                }
            }

            if (name == "api.certificate.ignore_cert_errors")
            {
                // Inverted as well: TeamServerValidateCert "false" gives ignore_cert_errors true.
                if (bool.TryParse(configManager.AppSettings.Get("TeamServerValidateCert"), out bool bValue))
                {
                    value = !bValue;
                    return true;
                }
                else
                {
                    value = null;
                    return false;
                }
            }

            string legacyKey = MapKeyToLegacyKey(name);
            if (legacyKey == null)
            {
                value = null;
                return false;
            }

            string legacyValue = configManager.AppSettings.Get(legacyKey);

            value = legacyValue;
            // The value is still set when it is empty, but an empty string counts as not found.
            return !string.IsNullOrEmpty(legacyValue);
        }

        private void OnConfigFileChanged(object source, FileSystemEventArgs e)
        {
            // Values must be copied before RefreshConfiguration rereads the section, or there
            // would be nothing to diff against.
            var before = new Dictionary<string, string>();

            foreach (string key in configManager.AppSettings)
            {
                before.Add(key, configManager.AppSettings[key]);
            }

            RefreshConfiguration();

            // Raise event for the effected keys
            var keysToUpdate = new List<string>();
            // Keys present before the refresh are compared, and a removed key reads back as null
            // and counts as changed; keys newly added to the file are also reported.
            foreach (var key in before.Keys)
            {
                before.TryGetValue(key, out string currentValue);
                string newSetting = configManager.AppSettings[key];
                if (currentValue != newSetting)
                {
                    keysToUpdate.Add(key);
                }
            }
            foreach (string key in configManager.AppSettings)
            {
                if (!before.ContainsKey(key))
                {
                    keysToUpdate.Add(key);
                }
            }

            // The version advances even when none of the changed keys map to a standard name, so
            // it can change without an event being raised.
            if (keysToUpdate.Count > 0)
            {
                localVersionCount++;

                var telrarioConfigKeysToUpdate = new List<string>();
                for (int i = 0; i < keysToUpdate.Count; i++)
                {
                    string configKey = GetMappedKey(keysToUpdate[i]);
                    if (!string.IsNullOrEmpty(configKey))
                    {
                        telrarioConfigKeysToUpdate.Add(configKey);
                    }
                }

                if (listenerEventHandler != null)
                {
                    if (telrarioConfigKeysToUpdate.Count > 0)
                    {
                        // The second constructor argument is passed as null.
                        listenerEventHandler(this, new ConfigValuesChangedEventArgs(telrarioConfigKeysToUpdate, null));
                    }
                }
            }
        }

        private void RefreshConfiguration()
        {
            try
            {
                // Sleep long enough for the .Net to finish copying the file.
                Thread.Sleep(1_000);
                // RefreshSection only discards the cached section, so the next AppSettings read in
                // OnConfigFileChanged reloads it from disk.
                configManager.RefreshSection("appSettings");
            }
            catch (ConfigurationException)
            {
                try
                {
                    // One retry after ten seconds; if it also fails the error is logged and
                    // swallowed, the old values remain and the caller's diff finds no change.
                    Thread.Sleep(10_000);
                    configManager.RefreshSection("appSettings");
                }
                catch (ConfigurationException ce2)
                {
                    Logging.LogError("Error refreshing appSettings from .config. Error:'{0}'. StackTrace:{1}", ce2.Message, ce2.StackTrace);
                }
            }
        }

        /// <summary>
        /// Reverse lookup by linear scan. If several standard names share a legacy key, only the
        /// first one enumerated is returned, whereas AddConfigKeysToSet adds all of them. Unmapped
        /// keys log a warning and return null, which the caller skips.
        /// </summary>
        private string GetMappedKey(string legacyKey)
        {
            foreach (var kvp in LegacyKeyMapping.Map)
            {
                if(legacyKey == kvp.Value)
                {
                    return kvp.Key;
                }
            }
            Logging.LogWarning("Failed to find legacyKey value in map:'{0}'", legacyKey);
            return null;
        }


        /// <summary>
        /// Converts the standard config name to the legacy key value
        /// </summary>
        public static string MapKeyToLegacyKey(string name)
        {
            // Unknown names give null, which GetValue treats as not found.
            return LegacyKeyMapping.Map.TryGetValue(name, out string legacyKey) ? legacyKey : null;
        }
        /// <summary>
        /// Adds every standard name whose legacy key is present in appSettings, regardless of its
        /// value, so keys with empty values are included.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (string legacyKey in configManager.AppSettings.AllKeys)
            {
                foreach (var kvp in LegacyKeyMapping.Map)
                {
                    if (legacyKey == kvp.Value)
                    {
                        configKeys.Add(kvp.Key);
                    }
                }
            }
        }

        public void StartMonitoringForChanges()
        {
            string configPath = (AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE") as string);
            if (file.Exists(configPath))
            {
                // The watcher is scoped to that single file and to LastWrite changes only; if the
                // file was missing when this ran, no watching is ever set up.
                fileWatcher.Path = Path.GetDirectoryName(configPath);
                fileWatcher.Filter = Path.GetFileName(configPath);
                fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
                fileWatcher.Changed += OnConfigFileChanged;
                fileWatcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Not applicable for this provider.
        /// </summary>
        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures) { }

        /// <summary>
        /// Not applicable for this provider.
        /// </summary>
        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings) { }

        /// <summary>
        /// Not applicable for this provider.
        /// </summary>
        public void UpdateConfig(Serialization.SerializableDictionary<string, string> values) { }

        public int GetConfigVersion()
        {
            return localVersionCount;
        }
    }
}
