using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Configurations.Enums;
using DalteNo.Configurations.Util;
using DalteNo.Wrappers;
using DalteNo.CommonConfig.Constants;
using DalteNo.Logs;
using DalteNo.Utilities;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Configurations.Utilities;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Knows how to read config values from a telrario config yaml file
    /// </summary>
    public class FileConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Environment variable naming a config file path; it wins over the data-directory default
        /// when that file exists.
        /// </summary>
        public const string ENV_CONFIG_LOCATION = "TELRARIO_CONFIG_PATH";

        /// <summary>
        /// This is public so applicable tests can access it
        /// </summary>
        public ConfigOrigin ConfigOrigin { get; private set; }

        public int FileConfigWaitTimeMs { get; private set; }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// The config values read from yaml
        /// </summary>
        private Dictionary<string,string> _values;

        /// <summary>
        /// Used to read files for config
        /// </summary>
        private readonly IFile _file;

        /// <summary>
        /// The number of times the config has changed.
        /// </summary>
        private int _configVersion;
        
        /// <summary>
        /// File path of the yaml file being used for config
        /// </summary>
        private readonly string _fullFileName;

        private DebounceAction _debounce;

        private readonly IFileWatcher _fileWatcher;
        
        private readonly IDebounceFactory _debounceFactory;

        /// <summary>
        /// Creates a User Config.
        /// <para>The file location is taken from TELRARIO_CONFIG_PATH first, falling back to the default location</para>
        /// </summary>
        /// <param name="dataDir">The data directory of the application.</param>
        /// <param name="file">The IFile wrapper used to access files</param>
        /// <param name="environment">The IEnvironment wrapper used to access environment variables.</param>
        /// <param name="fileWatcher">The IFileWatcher wrapper used to create a FileWatcher</param>
        /// <param name="debounceFactory">The IDebounceFactory wrapper used to create a Debouncer</param>
        /// <param name="fileConfigWaitTime">The amount of time in milliseconds to wait after seeing a file change on disk before reloading the file.</param>
        public FileConfigProvider(string dataDir
            , IFile file, IEnvironment environment, IFileWatcher fileWatcher, IDebounceFactory debounceFactory
            , int fileConfigWaitTime = 2000)
        {
            _file = file;
            _fileWatcher = fileWatcher;
            _debounceFactory = debounceFactory;
            // Also sets ConfigOrigin, which later decides whether lookups and file watching happen
            // at all.
            _fullFileName = CheckForConfigFile(dataDir, file, environment);
            FileConfigWaitTimeMs = fileConfigWaitTime;

            // With no file, _values stays null; the other members check ConfigOrigin first to
            // avoid touching it.
            if (string.IsNullOrEmpty(_fullFileName))
            {
                Logging.LogError("Failed to find valid config file at " + _fullFileName + ".");
                // NOOP
            }
            else
            {
                Logging.LogVerbose(() => $"{nameof(FileConfigProvider)}: using config file from {_fullFileName}. ConfigOrigin: {ConfigOrigin}");
                ParseYaml();    
            }
        }

        /// <summary>
        /// Parses a stream
        /// </summary>
        private void ParseYaml()
        {
            // OpenRead is wrapped, so a null stream is handled by logging and keeping the old
            // values.
            using (var stream = _file.OpenRead(_fullFileName))
            {
                if (stream == null)
                {
                    Logging.LogError("Invalid stream from file at:{0}", _fullFileName);
                    return;
                }

                _values = Util.YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        /// <summary>
        /// Determines whether there is a config file, and where that file is.
        /// </summary>
        /// <param name="dataDir">The data directory.</param>
        /// <param name="file">The File wrapper class.</param>
        /// <param name="environment">The Environment wrapper class.</param>
        /// <returns>The full name and directory of the config file, if there is one. Empty string if not.</returns>
        private string CheckForConfigFile(string dataDir, IFile file, IEnvironment environment)
        {
            var configFileLocationVariable = environment.GetEnvironmentVariable(ENV_CONFIG_LOCATION);
            // A set but missing path is logged and then falls back to the default search instead
            // of failing.
            if (!string.IsNullOrEmpty(configFileLocationVariable))
            {
                var file1 = configFileLocationVariable;
                if (file.Exists(file1))
                {
                    ConfigOrigin = ConfigOrigin.EnvironmentVariable;

                    return file1;
                }

                Logging.LogError($"Config file location specified via env var not found at '{file1}'. Falling back to default location.");
            }
            
            var defaultDataPath = Path.Combine(dataDir, "telrario_security.yaml");
            if (file.Exists(defaultDataPath))
            {
                ConfigOrigin = ConfigOrigin.DefaultLocation;
                return defaultDataPath;
            }

            // The extra search runs only on .NET Core.
            if (RuntimeUtil.IsNetCore())
            {
                Logging.LogInfo(() =>
                    $"Config file at default location not found '{defaultDataPath}'. Falling back to default dotnet location.");
                // A null, empty or root data directory is skipped, since it has no parent to step
                // up to.
                if (!string.IsNullOrEmpty(dataDir) && Path.GetPathRoot(dataDir) != dataDir)
                {
                    // Fallback to the place where it was located on .NET core before moving to data directory
                    var netCoreConfigLocation = Path.Combine(Path.Combine(dataDir, $"..{Path.DirectorySeparatorChar}dotnet"), "telrario_security.yaml");

                    // The path is the sibling "dotnet" folder of dataDir, made absolute once it is
                    // found.
                    if (file.Exists(netCoreConfigLocation))
                    {
                        ConfigOrigin = ConfigOrigin.NetCoreFallback;
                        return Path.GetFullPath(netCoreConfigLocation);
                    }
                }
            }

            ConfigOrigin = ConfigOrigin.NotFound;
            Logging.LogInfo(() => $"Did not find yaml config file at default location: {defaultDataPath}.");
            // An empty string means no file, and ConfigOrigin is NotFound.
            return string.Empty; // no YAML found
        }
        
        /// <summary>
        /// Returns the config value for the given name. Can refresh from file if the
        /// file has been changed since last time, or keep it in memory.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="features"></param>
        /// <param name="appSettings"></param>
        /// <returns></returns>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Without a file _values is null, so this early return keeps the lookup below from
            // throwing.
            if (ConfigOrigin == ConfigOrigin.NotFound || _values == null)
            {
                value = null;
                return false;
            }

            if (_values.TryGetValue(name, out var result))
            {
                value = result;
                return true;
            }

            // Falls back to the new name of a renamed key, as the environment provider does.
            if (ChangedKeyMap.HasKeyMoved(name, out var newKeyName))
            {
                if (_values.TryGetValue(newKeyName, out result))
                {
                    value = result;
                    return true;
                }
            }

            value = null;
            return false;
        }

        private void ReadChangedConfigFile()
        {
            try
            {
                // Up to 5 attempts with exponential backoff; only after all of them fail is a
                // RetryAggregateException raised, and each inner error is logged.
                RetryHelper.Do(FileReadRetryAction, new ExponentialBackoffRetryStrategy(5, 500, 1000, 10000));
            }
            catch (RetryAggregateException e)
            {
                Logging.LogError("Could not get updated config from yaml file.");
                foreach (var exception in e.TaskExceptions)
                {
                    Logging.LogError("Error: " + exception);
                }
            }
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            if (ConfigOrigin == ConfigOrigin.NotFound || _values == null)
            {
                return;
            }

            foreach (var key in _values.Keys)
            {
                configKeys.Add(key);
            }
        }
        
        /// <summary>
        /// Sets up file watcher to reload the config if the file is changed on disk
        /// </summary>
        public void StartMonitoringForChanges()
        {
            if (ConfigOrigin == ConfigOrigin.NotFound)
                return;

            // Debouncing folds a burst of change events into one reload, run FileConfigWaitTimeMs
            // (2000 by default) after the last event.
            _debounce = _debounceFactory.Create(ReadChangedConfigFile, FileConfigWaitTimeMs);

            // Watches only the one file in its folder; the handler must be attached before events
            // are enabled so none are missed.
            _fileWatcher.Filter = Path.GetFileName(_fullFileName);
            _fileWatcher.Path = Path.GetDirectoryName(_fullFileName);
            _fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

            _fileWatcher.Changed += OnFileChanged;
            _fileWatcher.EnableRaisingEvents = true;
            
            Logging.LogVerbose(() => "Initializing file watcher on " + _fileWatcher.Path + "/" + _fileWatcher.Filter);
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        public void UpdateConfig(Serialization.SerializableDictionary<string, string> values)
        {
        }

        public int GetConfigVersion()
        {
            return _configVersion;
        }

        private void FileReadRetryAction()
        {
            // Temporary hack to get changed keys
            var existing = new Dictionary<string, string>();
            // Snapshot taken before reparsing, so old and new values can be compared afterwards.
            if (_values != null)
            {
                foreach (var key in _values.Keys)
                {
                    existing.Add(key, _values[key]);
                }
            }

            // A failed parse throws here and the retry helper calls this method again.
            ParseYaml();

            // emit changed keys
            var changedKeys = new List<string>();
            // Keys present before the reload are compared, a removed key being reported since its
            // new value is null; keys newly added to the file are reported afterwards.
            foreach (var key in existing.Keys)
            {
                if (!existing.TryGetValue(key, out var val))
                {
                    continue;
                }

                _values.TryGetValue(key, out var newVal);
                if (val != newVal)
                {
                    changedKeys.Add(key);
                }
            }

            foreach (var key in _values.Keys)
            {
                if (!existing.ContainsKey(key))
                {
                    changedKeys.Add(key);
                }
            }

            if (changedKeys.Count > 0)
            {
                // The version rises once per reload that changed keys, not once per key.
                _configVersion += 1;
                if (ConfigChanged != null && changedKeys.Count > 0)
                {
                    ConfigChanged(this, new ConfigValuesChangedEventArgs(changedKeys));
                }
            }
            Logging.LogVerbose(() => "FileConfigProvider.ReadChangedConfigFile. Config has been changed and issued notifications");
        }
        
        /// <summary>
        /// Runs on the watcher's thread; it only restarts the debounce timer, so the reload happens
        /// later.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            _debounce.Invoke();
        }
    }
}
