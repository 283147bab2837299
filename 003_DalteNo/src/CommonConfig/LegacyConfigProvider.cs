using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using SyslogConnectionType = DalteNo.TeamServerMessages.Protect.Syslog.SyslogConnectionType;
using SyslogSeverity = DalteNo.TeamServerMessages.Protect.Syslog.SyslogSeverity;
using System.Threading;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Reads settings from the app config file's appSettings section and maps unified dotted key
    /// names to the legacy appSettings names through Constants.LegacyKeyMapping.Map.
    /// </summary>
    public class LegacyConfigProvider : IConfigProvider
    {
        // Dependencies.
        private readonly IConfigurationManager _configManager;
        private readonly IFileWatcher _fileWatcher;
        private readonly IFile _file;

        // State.
        private int _configVersion = 0;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public LegacyConfigProvider(IConfigurationManager configManager, IFile file, IFileWatcher fileWatcher)
        {
            _configManager = configManager;
            _file = file;
            _fileWatcher = fileWatcher;

            // A missing config file only gets logged here; the watcher is set up later, in
            // StartMonitoringForChanges, which checks again for the file and returns early if it
            // is absent.
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (!file.Exists(configFile))
            {
                Logging.LogInfo("Legacy config file not found at:{0}", configFile);
                return;
            }
        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // A few unified keys get hand-written translations ahead of the mechanical map lookup,
            // because their legacy values are stored differently.
            if (name == "agent.auto_update.enable")
            {
                // Translate from the old AutoUpdateBehavior field. Slightly subtle: AutoUpdateBehavior settings other than
                // "Disabled" are not preserved going forward, because the other settings aren't supported anymore.
                string noLongerKnownTrueFalse = _configManager.AppSettings.Get("AutoUpdateBehavior");
                // A missing AutoUpdateBehavior (null) does not equal "Disabled", so auto-update
                // reads as enabled unless it was explicitly disabled.
                value = noLongerKnownTrueFalse == "Disabled" ? "false" : "true";
                return true;
            }
            if (name == "agent.dotnet.enable_jit_inlining")
            {
                // Note the "!" - enable_jit_inlining is the inverse of DisableJitInlining.
                if (Boolean.TryParse(_configManager.AppSettings.Get("DisableJitInlining"), out bool result))
                {
                    // An unparsable or missing DisableJitInlining returns false, so callers fall
                    // through to other providers or defaults.
                    value = !result;
                    return true;
                }
                value = null;
                return false;
            }
            if (name == "api.proxy.enable")
            {
                // Translate from the old config where there was no enable_proxy. Note that it has to be enabled by
                // default, because it removes all proxy config and thus requires customers to restart their apps if they
                // already have an address configured explicitly. Otherwise configuring an address (from the UI) wouldn't work.
                if (string.IsNullOrEmpty(_configManager.AppSettings.Get("ProxyAddress")))
                {
                    // Returning false means this provider does not supply a value, so an unset
                    // ProxyAddress leaves the proxy setting up to other sources.
                    value = false;   // Doesn't matter what we send in this case, because the config won't be used.
                    return false;
                }
                value = true;    // Same as above.
                return true;
            }
            if (name == "api.certificate.ignore_cert_errors")
            {
                // Translate from the old TeamServerValidateCert. Note the "!".
                if (Boolean.TryParse(_configManager.AppSettings.Get("TeamServerValidateCert"), out bool result))
                {
                    value = !result;
                    return true;
                }
                value = null;
                return false;
            }

            // Fall back to mechanical transformations.
            string legacyKey = MapKeyToLegacyKey(name);
            if (legacyKey == null)
            {
                value = null;
                return false;
            }

            string valueAsString = _configManager.AppSettings.Get(legacyKey);
            value = valueAsString;
            // An empty legacy value counts as not set, though value still holds the empty string.
            return !string.IsNullOrEmpty(valueAsString);
        }

        /// <summary>
        /// Snapshots appSettings before refreshing, then diffs old and new values, so the copy has
        /// to be taken before RefreshAppSettings runs.
        /// </summary>
        private void OnLegacyConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            var currentSettingsCopy = new Dictionary<string, string>();
            NameValueCollection appSettings = _configManager.AppSettings;
            for (int i = 0; i < appSettings.Count; i++)
            {
                string key = appSettings.Keys[i];
                currentSettingsCopy.Add(key, appSettings[key]);
            }

            RefreshAppSettings();

            // Next loop through the current config from file and compare to see if any settings were changed
            List<string> changedKeys = new List<string>();
            // Keys present before the refresh are compared here; keys newly added to the file are
            // picked up by the loop after this one.
            foreach (string key in currentSettingsCopy.Keys)
            {
                // Get value in current in-memory dictionary for the key, before update
                currentSettingsCopy.TryGetValue(key, out string currentValue);
                // Get value from current settings, after appsetting update
                string newValue = _configManager.AppSettings[key];

                // If values in dictionary differ from new settings, add to list of changed keys array for later
                if (currentValue != newValue)
                {
                    changedKeys.Add(key);
                }
            }
            foreach (string key in _configManager.AppSettings.AllKeys)
            {
                if (key != null && !currentSettingsCopy.ContainsKey(key))
                {
                    changedKeys.Add(key);
                }
            }

            if (changedKeys.Count > 0)
            {
                // The version is bumped for any change, even when none of the changed keys maps to
                // a unified name and no event is raised.
                _configVersion++;
                // Translate changedKeys to the primary unified key name that callers outside this class expect, and which
                // is pretty much what people using a server-side config would see.
                var translatedKeys = new List<string>();
                for (int i = 0; i < changedKeys.Count; i++)
                {
                    string translatedKey = GetNewNameForLegacyKey(changedKeys[i]);
                    if (!string.IsNullOrEmpty(translatedKey))
                    {
                        translatedKeys.Add(translatedKey);
                    }
                }

                if (this.ConfigChanged != null && translatedKeys.Count > 0)
                {
                    this.ConfigChanged(this, new ConfigValuesChangedEventArgs(translatedKeys));
                }
            }
        }

        /// <summary>
        /// Linear reverse lookup over the map; if two unified keys map to the same legacy key,
        /// whichever comes first in enumeration order wins.
        /// </summary>
        private string GetNewNameForLegacyKey(string legacyKey)
        {
            // This is awful, but the legacy keys don't match the much more compact approach used for the new unified config
            // file. Thus, need to do a reverse-lookup from the legacy key to find the unified key that callers expect.
            foreach (KeyValuePair<string, string> keyValue in Constants.LegacyKeyMapping.Map)
            {
                if (legacyKey == keyValue.Value)
                {
                    return keyValue.Key; // The unified key name.
                }
            }
            Logging.LogWarning("Failed to find legacyKey value in map:'{0}'", legacyKey);
            return null;
        }

        private void RefreshAppSettings()
        {
            try
            {
                // Each change event blocks the watcher thread for at least one second, and up to
                // eleven seconds when the first refresh fails.
                Thread.Sleep(1000); // Without waiting a little, ConfigurationManager.RefreshSection will throw with
                                    // an error saying the config file was changed more recently (by .NET itself?).
                _configManager.RefreshSection("appSettings");
            }
            catch (ConfigurationException)
            {
                try
                {
                    Thread.Sleep(10000); // Wait 10 seconds (decided on arbitrarily)
                                         // If the first read turned up an exception it could be because the file
                                         // was being locked by another process (not sure why this would happen though)
                    _configManager.RefreshSection("appSettings");
                }
                catch (ConfigurationException ex)
                {
                    // After a second failure the old cached settings stay in effect and no
                    // exception reaches the caller.
                    Logging.LogError("Error refreshing appSettings from .config. Error:'{0}'. StackTrace:{1}", ex.Message,
                        ex.StackTrace);
                }
            }
        }

        public static string MapKeyToLegacyKey(string name)
        {
            return Constants.LegacyKeyMapping.Map.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>
        /// Reverse-looks up each appSettings key in the map and adds the unified name that maps
        /// to it.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            var settings = _configManager.AppSettings;
            foreach (var key in settings.AllKeys)
            {
                string translatedKey = GetNewNameForLegacyKey(key);
                if (!string.IsNullOrEmpty(translatedKey))
                {
                    configKeys.Add(translatedKey);
                }
            }
        }

        public void StartMonitoringForChanges()
        {
            string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            if (!_file.Exists(configFile))
            {
                return;
            }

            string file = Path.GetFileName(configFile);
            _fileWatcher.Path = Path.GetDirectoryName(configFile);
            _fileWatcher.Filter = file;
            // Only last-write changes raise events; editors that save with a single write can
            // still raise Changed more than once, and each event repeats the refresh and diff.
            _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            _fileWatcher.Changed += this.OnLegacyConfigFileChanged;
            _fileWatcher.EnableRaisingEvents = true;
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // no-op
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // no-op
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // no-op
        }

        /// <summary>
        /// Starts at 0 and goes up by one for each file edit that changed at least one value.
        /// </summary>
        public int GetConfigVersion()
        {
            return _configVersion;
        }
    }
}
