/*
 * Reads string settings from the process's classic .NET config file and tells listeners when that
 * file changes. Initialize gets the file path from the AppDomain's APP_CONFIG_FILE data and, only
 * if the file exists, watches it for last-write changes. On each change the appSettings section is
 * refreshed first and OnSourceChanged is raised after it. TryGetValue checks appSettings first and
 * falls back to the "DotnetAgent.Protected" section.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Threading;
using DalteNo.Wrappers;
using DalteNo.Utilities;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary> Value source for App.config configuration values </summary>
    public class AppConfigValueSource : ValueSource
    {
        private readonly IConfigurationManager _configManager;

        private readonly IFile _file;
        private readonly IFileWatcher _fileWatcher;

        public AppConfigValueSource(IConfigurationManager configManager, IFile file, IFileWatcher fileWatcher)
        {
            _configManager = configManager;
            _file = file;
            _fileWatcher = fileWatcher;
        }

        public override void Initialize()
        {
            // The "as" cast yields null when the entry is missing or is not a string.
            string configFilePath = (AppDomain.CurrentDomain.GetData("APP_CONFIG_FILE") as string);

            if (!_file.Exists(configFilePath))
            {
                Logging.LogInfo("Legacy config file not found at: {0}. It will not be monitored.", configFilePath);
                return;
            }

            string configFilename = Path.GetFileName(configFilePath);

            _fileWatcher.Path = Path.GetDirectoryName(configFilePath);
            _fileWatcher.Filter = configFilename;
            _fileWatcher.NotifyFilter = NotifyFilters.LastWrite;
            // The handler is attached before EnableRaisingEvents is set, so no change can be
            // raised before it is subscribed.
            _fileWatcher.Changed += OnLegacyConfigFileChanged;
            _fileWatcher.EnableRaisingEvents = true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            NameValueCollection appSettings = _configManager.AppSettings;
            NameValueCollection protectedSettings = _configManager.GetSection("DotnetAgent.Protected") as NameValueCollection;

            // The fallback applies only to null. An appSettings entry with an empty value, for
            // example key="", stops the lookup: the protected section is skipped and
            // IsNullOrEmpty("") makes the method return false.
            value = appSettings?[key];
            if (value == null)
            {
                value = protectedSettings?[key];
            }

            return !string.IsNullOrEmpty(value);
        }

        private void OnLegacyConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            // Refreshing before OnSourceChanged means listeners that read values in response see
            // the reloaded section.
            RefreshAppSettings();
            OnSourceChanged(null);
        }

        private void RefreshAppSettings()
        {
            // If the first refresh throws ConfigurationException, one retry runs ten seconds
            // later. A second failure is only logged, so the method returns normally and
            // OnSourceChanged still fires.
            try
            {
                Thread.Sleep(1000);
                _configManager.RefreshSection("appSettings");
            }
            catch (ConfigurationException)
            {
                try
                {
                    // If appsettings refresh fails, retry.
                    Thread.Sleep(10000);
                    _configManager.RefreshSection("appSettings");
                }
                catch (ConfigurationException rex)
                {
                    Logging.LogError("Error refreshing appSettings from .config. Error:'{0}'.", rex.Message);
                }
            }
        }
    }
}
