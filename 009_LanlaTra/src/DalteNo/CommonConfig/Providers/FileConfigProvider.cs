/*
 * Loads a YAML configuration file into an in-memory string dictionary when constructed and answers
 * lookups from that copy. The file is found through the TELRARIO_CONFIG_PATH variable or through
 * fallback locations. The search also sets ConfigOrigin, and ConfigOrigin NotFound makes lookups,
 * key listing and monitoring do nothing. After StartMonitoringForChanges, file-watcher Changed
 * events go through a debounce action to a retried reread. The reread compares the old and new
 * dictionaries, increments the version and raises ConfigChanged with the changed keys.
 */
using DalteNo.TeamServerMessages.AppCreate;
namespace DalteNo.CommonConfig.Providers
{
    using System.Collections.Generic;
    using System.IO;
    using DalteNo.Configurations;
    using DalteNo.Configurations.Enums;
    using DalteNo.Configurations.Util;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;

    public class FileConfigProvider : IConfigProvider
    {
        public event System.EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        private ConfigOrigin configOrigin;
        public ConfigOrigin ConfigOrigin
        {
            get => this.configOrigin;
            private set => this.configOrigin = value;
        }

        public const string ENV_CONFIG_LOCATION = "TELRARIO_CONFIG_PATH";

        /// <summary>
        /// Stays null when no file was found, because Read is never called then; the NotFound
        /// checks keep the lookups from touching it.
        /// </summary>
        private Dictionary<string, string> fileContents;
        private readonly IFile file;
        private readonly string filePath;
        /// <summary>
        /// Starts at 0 and goes up by one for each reread that finds at least one changed key.
        /// </summary>
        private int configVersion;
        private readonly IFileWatcher fileWatcher;
        private readonly IDebounceFactory debounceFactory;
        /// <summary>
        /// Set only in StartMonitoringForChanges, before OnChange is subscribed, so the handler
        /// never sees it unassigned.
        /// </summary>
        private DebounceAction debounceAction;

        /// <summary>
        /// The wait passed to the debounce factory, 2000 ms unless the constructor is given another
        /// value.
        /// </summary>
        public int FileConfigWaitTimeMs { get; private set; }

        public FileConfigProvider(
            string dataDir,
            IFile file,
            IEnvironment environment,
            IFileWatcher fileWatcher,
            IDebounceFactory debounceFactory,
            int fileConfigWaitTime = 2000)
        {
            this.file = file;
            this.fileWatcher = fileWatcher;
            this.debounceFactory = debounceFactory;
            // FindPath also sets ConfigOrigin as a side effect, so it must run before the log line
            // below reads ConfigOrigin and before any NotFound check.
            filePath = FindPath(dataDir, file, environment);
            FileConfigWaitTimeMs = fileConfigWaitTime;

            if (!string.IsNullOrEmpty(this.filePath))
            {
                Logging.LogVerbose(() => $"{nameof(FileConfigProvider)}: using config file from {this.filePath}. ConfigOrigin: {ConfigOrigin}");
                this.Read();
            }
            else
            {
                Logging.LogError($"Failed to find valid config file at {this.filePath}.");
            }
        }

        /// <summary>
        ///  Read in config from file
        /// </summary>
        private void Read()
        {
            // A using block allows a null resource and simply skips Dispose, so the null check can
            // sit inside it.
            using (var stream = this.file.OpenRead(this.filePath))
            {
                // If the stream is null, fileContents keeps its previous contents, or starts empty
                // when nothing was read yet.
                if (stream == null)
                {
                    Logging.LogError("Invalid stream from file at:{0}", this.filePath);
                    if (this.fileContents == null)
                    {
                        this.fileContents = new Dictionary<string, string>();
                    }

                    return;
                }

                // The dictionary is replaced, not merged, so keys deleted from the file disappear;
                // ProcessFileChange depends on this to see removals.
                this.fileContents = YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        /// <summary>
        /// Search order: the TELRARIO_CONFIG_PATH file, then telrario_security.yaml in dataDir,
        /// then on .NET Core a sibling "dotnet" folder. The loop runs only once, since every path
        /// through it returns or breaks.
        /// </summary>
        private string FindPath(string dataDir, IFile file, IEnvironment environment)
        {
            var path = environment.GetEnvironmentVariable(ENV_CONFIG_LOCATION);
            while (true)
            {
                if (!string.IsNullOrEmpty(path))
                {
                    if (file.Exists(path))
                    {
                        ConfigOrigin = ConfigOrigin.EnvironmentVariable;
                        return path;
                    }

                    // A path that is set but missing does not stop the search; it falls through to
                    // the data directory.
                    Logging.LogError($"Config file location specified via env var not found at '{path}'. Falling back to default location.");
                }

                // This overwrites the variable's value, so the final "did not find" log reports
                // this default path.
                path = Path.Combine(dataDir, "telrario_security.yaml");

                if (file.Exists(path))
                {
                    ConfigOrigin = ConfigOrigin.DefaultLocation;
                    return path;
                }

                if (RuntimeUtil.IsNetCore())  //falls back to dotnet/telrario_security.yaml for net core
                {
                    Logging.LogInfo(() => $"Config file at default location not found '{path}'. Falling back to default dotnet location.");

                    // A data directory that is its own root has no parent, so the sibling "dotnet"
                    // folder is skipped. For example, dataDir "/opt/app/data" leads to
                    // "/opt/app/dotnet/telrario_security.yaml".
                    if (!string.IsNullOrEmpty(dataDir) 
                        && Path.GetPathRoot(dataDir) != dataDir)
                    {
                        // The existence check uses the path with "..", and only the returned value
                        // is normalised through GetFullPath.
                        var pathWithDotnet = Path.Combine(Path.Combine(dataDir, $"..{Path.DirectorySeparatorChar}dotnet"), "telrario_security.yaml");
                        if (this.file.Exists(pathWithDotnet))
                        {
                            ConfigOrigin = ConfigOrigin.NetCoreFallback;
                            return Path.GetFullPath(pathWithDotnet);
                        }
                    }
                }

                // Reached whenever every candidate was missing, including a missing .NET Core
                // fallback.
                ConfigOrigin = ConfigOrigin.NotFound;
                break;
            }

            Logging.LogInfo(() => $"Did not find yaml config file at default location: {path}.");
            return string.Empty;
        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Returning here keeps a null fileContents from being dereferenced when no file was
            // found.
            if (this.ConfigOrigin == ConfigOrigin.NotFound)
            {
                value = null;
                return false;
            }

            if (this.fileContents.TryGetValue(name, out string configValue))
            {
                value = configValue;
                return true;
            }

            // The replacement name is only tried when the name as given is absent from the file.
            if (Constants.ChangedKeyMap.HasKeyMoved(name, out string changedKey) && this.fileContents.TryGetValue(changedKey, out configValue))
            {
                value = configValue;
                return true;
            }

            value = null;
            return false;
        }

        private void ReadChangedConfigFile()
        {
            // A null stream in Read does not throw, so it is not retried; the old contents stay
            // and no keys are reported as changed.
            var retryStrategy = new ExponentialBackoffRetryStrategy(tryCount: 5, initialDelay: 500, increment: 1000, maxDelay: 10000);

            try
            {
                RetryHelper.Do(this.ProcessFileChange, retryStrategy);
            }
            catch (RetryAggregateException retryEx)
            {
                // Once RetryHelper gives up, the errors are only logged. fileContents keeps
                // whatever the last successful read stored, and the version is unchanged.
                Logging.LogError($"Could not get updated config from yaml file.");
                foreach (var ex in retryEx.TaskExceptions)
                {
                    Logging.LogError($"Error: {ex?.ToString()}");
                }
            }
        }

        public void StartMonitoringForChanges()
        {
            // With no file there is no directory or file name to watch, so no debounce action or
            // watcher is set up.
            if (this.ConfigOrigin == ConfigOrigin.NotFound)
            {
                return;
            }

            this.debounceAction = this.debounceFactory.Create(this.ReadChangedConfigFile, FileConfigWaitTimeMs);
            // The watcher covers the config file's directory, filtered to the file name, so other
            // files there raise nothing.
            this.fileWatcher.Path = Path.GetDirectoryName(this.filePath);
            this.fileWatcher.Filter = Path.GetFileName(this.filePath);
            this.fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // Only Changed is subscribed, so a file that is renamed or created without a write
            // event does not trigger a reread.
            this.fileWatcher.Changed += this.OnChange;
            this.fileWatcher.EnableRaisingEvents = true;
            Logging.LogVerbose(() => $"Initializing file watcher on {this.fileWatcher.Path}/{this.fileWatcher.Filter}");
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Both checks are needed, since fileContents is null whenever Read never ran.
            if (this.ConfigOrigin == ConfigOrigin.NotFound || this.fileContents == null)
            {
                return;
            }

            foreach (var key in this.fileContents.Keys)
            {
                configKeys.Add(key);
            }
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        public void UpdateConfig(Serialization.SerializableDictionary<string, string> values)
        {
            // no currently supported config changes
        }

        private void ProcessFileChange()
        {
            // Read swaps in a new dictionary, so this copy keeps the values from before the reread
            // for comparison.
            var tempDict = new Dictionary<string, string>();
            foreach (var key in this.fileContents.Keys)
            {
                tempDict.Add(key, this.fileContents[key]);
            }

            this.Read();

            var keysToUpdate = new List<string>();

            // Keys present before the read are compared. A removed key reads as null and counts as
            // changed, and a newly added key is reported as well.
            foreach (string key in tempDict.Keys)
            {
                tempDict.TryGetValue(key, out string oldValue);
                this.fileContents.TryGetValue(key, out string newValue);
                // String inequality compares contents. For example, "info" changing to "debug" is
                // reported, and a removed key gives newValue null.
                if (oldValue != newValue)
                {
                    keysToUpdate.Add(key);
                }
            }

            // If the file now has "agent.port" and the snapshot did not, the key is added here.
            foreach (string key in this.fileContents.Keys)
            {
                if (!tempDict.ContainsKey(key))
                {
                    keysToUpdate.Add(key);
                }
            }

            if (keysToUpdate.Count > 0)
            {
                // The version goes up once per reread, no matter how many keys changed.
                this.configVersion += 1;
                if (this.ConfigChanged != null && keysToUpdate.Count > 0)
                {
                    this.ConfigChanged(this, new ConfigValuesChangedEventArgs(keysToUpdate, null));
                }
            }

            // This is logged after every reread that finishes, including ones that found no
            // change.
            Logging.LogVerbose(() => $"{nameof(FileConfigProvider)}.{nameof(ReadChangedConfigFile)}. Config has been changed and issued notifications");
        }

        /*
         * IFileWatcher.Changed callback
         */
        private void OnChange(object source, FileSystemEventArgs e)
        {
            // Each watcher event goes through the debounce action built with FileConfigWaitTimeMs,
            // never to ProcessFileChange directly.
            this.debounceAction.Invoke();
        }

        public int GetConfigVersion() => this.configVersion;
    }
}
