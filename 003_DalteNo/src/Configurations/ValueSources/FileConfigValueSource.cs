/*
 * Finds a YAML config file by trying, in order, an environment variable, the data directory and,
 * on CoreCLR only, a sibling dotnet folder. It parses that file into a flat key/value dictionary
 * and records which step found it in ConfigOrigin. Initialize must run before TryGetValue. When a
 * file is found, Initialize also sets up a file watcher whose events pass through a debounced
 * action into a retried reread. Each successful reread replaces the dictionary and raises the base
 * change notification. When no file is found, the dictionary is empty and no watcher is set up.
 */
using System.Collections.Generic;
using System.IO;
using DalteNo.Configurations.Enums;
using DalteNo.Configurations.Util;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.ValueSources
{
    public class FileConfigValueSource : ValueSource, IFileConfigValueSource
    {
        private const string TELRARIO_CONFIG_PATH = "TELRARIO_CONFIG_PATH";

        /// <summary>
        /// Set by GetConfigPath on each of its return paths, and NotFound when no file is found.
        /// </summary>
        public ConfigOrigin ConfigOrigin { get; private set; }

        /// <summary>
        /// Replaced as a whole on every successful read, and an empty dictionary when no file was
        /// found.
        /// </summary>
        private Dictionary<string, string> _parsedYaml;

        private readonly ILanlaTraRuntime _lanlaTraRuntime;
        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IEnvironment _environment;
        private readonly IFileWatcher _fileWatcher;
        private readonly IDebounceFactory _debounceFactory;
        private readonly IFile _file;
        /// <summary>
        /// Quiet period given to the debounce factory, so a burst of file events within it turns
        /// into one reload.
        /// </summary>
        private readonly int _debounceTime;

        private string _filePath;
        /// <summary>
        /// Created only when a config file is found, which is also the only case where
        /// OnFileChanged gets subscribed.
        /// </summary>
        private IDebounceAction _debouncedReinitializeSources;

        public FileConfigValueSource(ILanlaTraRuntime runtime, ITelrarioDirectoryProvider directoryProvider, IFile file,
                IEnvironment environment, IFileWatcher fileWatcher, IDebounceFactory debounceFactory)
        {
            _lanlaTraRuntime = runtime;
            _directoryProvider = directoryProvider;
            _file = file;
            _environment = environment;
            _fileWatcher = fileWatcher;
            _debounceFactory = debounceFactory;
            _debounceTime = 2000;
        }

        /// <summary>
        /// Get the value from the this value source at the given key. Returns true if found, false otherwise.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool TryGetValue(string key, out string value)
        {
            // _parsedYaml is assigned only in Initialize or ReadYamlFile, so this needs Initialize
            // to have run.
            return _parsedYaml.TryGetValue(key, out value);
        }

        /// <summary>
        /// Read the contents of the yaml file and convert into a usable yaml type.
        /// </summary>
        private void ReadYamlFile()
        {
            using (var stream = _file.OpenRead(_filePath))
            {
                if (stream == null)
                {
                    // Returning here leaves _parsedYaml as it was, so a failed reread keeps the
                    // values from the last good read.
                    Logging.LogError("Invalid stream from file at:{0}", _filePath);
                    return;
                }

                // The dictionary is swapped in whole rather than merged, so keys deleted from the
                // file also disappear from lookups.
                _parsedYaml = YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        /// <summary>
        /// Lookup order: the environment variable, then DataDirectory/telrario_security.yaml, then
        /// ../dotnet/telrario_security.yaml on CoreCLR only. Returns an empty string when none
        /// exists.
        /// </summary>
        private string GetConfigPath()
        {
            var configFilePath = _environment.GetEnvironmentVariable(TELRARIO_CONFIG_PATH);
            var hasTelrarioConfigPath = !string.IsNullOrEmpty(configFilePath);

            if (hasTelrarioConfigPath && _file.Exists(configFilePath))
            {
                ConfigOrigin = ConfigOrigin.EnvironmentVariable;
                return Path.GetFullPath(configFilePath);

            }
            else if (hasTelrarioConfigPath)
            {
                // A set but missing path is only logged, and the search continues with the data
                // directory.
                Logging.LogError("Config file location specified via env var not found at '{0}'. Falling back to default location.", configFilePath);
            }

            var filePath = Path.Combine(_directoryProvider.DataDirectory, "telrario_security.yaml");

            if (_file.Exists(filePath))
            {
                ConfigOrigin = ConfigOrigin.DefaultLocation;
                return Path.GetFullPath(filePath);
            }

            // Sibling "dotnet" folder next to DataDirectory, e.g. /var/lib/x/data becomes
            // /var/lib/x/dotnet/telrario_security.yaml.
            var telrarioMiddlewareConfigPath = Path.Combine(Path.Combine(_directoryProvider.DataDirectory, $"..{Path.DirectorySeparatorChar}dotnet"),
                    "telrario_security.yaml");

            // The dotnet fallback is tried only on CoreCLR. On other runtimes the search ends here
            // as NotFound.
            var netCoreRuntime = _lanlaTraRuntime.IsCoreClr;
            if (netCoreRuntime)
            {
                Logging.LogInfo(() => $"Config file at default location not found '{filePath}'. Falling back to default dotnet location.");

                if (!string.IsNullOrEmpty(_directoryProvider.DataDirectory))
                {
                    // data directory is not the root directory
                    var pathRoot = Path.GetPathRoot(_directoryProvider.DataDirectory);
                    // For example, a DataDirectory of C:\ has the root C:\, so the fallback is
                    // skipped because going up from a root does not reach a sibling folder.
                    var isNotRootDirectory = pathRoot != _directoryProvider.DataDirectory;

                    if (isNotRootDirectory && _file.Exists(telrarioMiddlewareConfigPath))
                    {
                        ConfigOrigin = ConfigOrigin.NetCoreFallback;
                        return Path.GetFullPath(telrarioMiddlewareConfigPath);
                    }   
                }
            }

            // Reached when every step has failed, and the empty string tells Initialize to use an
            // empty dictionary.
            ConfigOrigin = ConfigOrigin.NotFound;
            Logging.LogInfo(() => $"Did not find yaml config file at default location:{filePath}");

            return string.Empty;
        }

        private void TryReinitializeSources()
        {
            try
            {
                // ReinitializeSources is retried under an exponential backoff strategy.
                // RetryAggregateException is caught only when the helper gives up, and it carries
                // the collected exceptions.
                RetryHelper.Do(ReinitializeSources, new ExponentialBackoffRetryStrategy(5, 500, 1000, 10000));
            }
            catch (RetryAggregateException retryAggregateException)
            {
                // Failures are logged and swallowed, so the watcher stays active and lookups keep
                // serving the previous values.
                Logging.LogError("Could not get updated config from yaml file.");
                foreach (var exception in retryAggregateException.TaskExceptions)
                {
                    Logging.LogError("Error: " + exception);
                }
            }
        }

        public override void Initialize()
        {
            var configFilePath = GetConfigPath();

            if (string.IsNullOrEmpty(configFilePath))
            {
                Logging.LogInfoAlways("Failed to a find valid config file location.");

                // An empty dictionary lets lookups return false instead of failing, and with no
                // file there is nothing to watch.
                _parsedYaml = new Dictionary<string, string>();
            }
            else
            {
                _filePath = configFilePath;
                Logging.LogInfoAlways($"Using yaml file from {_filePath}");

                // The first read happens before the watcher is enabled, so values are available
                // even if no change event ever fires.
                ReadYamlFile();

                _debouncedReinitializeSources = _debounceFactory.Create(TryReinitializeSources, _debounceTime);

                // Set up watcher to listen for changes on our file
                var fileName = Path.GetFileName(_filePath);

                // Watching the parent directory with the file name as the filter limits events to
                // this one file.
                _fileWatcher.Path = Path.GetDirectoryName(_filePath);
                _fileWatcher.Filter = fileName;
                _fileWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime | 
                                            NotifyFilters.FileName;

                _fileWatcher.Changed += OnFileChanged;
                // Raising is switched on only after the handler is attached, so no event arrives
                // before OnFileChanged can handle it.
                _fileWatcher.EnableRaisingEvents = true;

                Logging.LogVerbose(() => $"Initializing file watcher on {_fileWatcher.Path}/{_fileWatcher.Filter}");
            }
        }

        private void ReinitializeSources()
        {
            ReadYamlFile();

            // Notification comes after the new dictionary is in place, so listeners that react to
            // it read the updated values.
            OnSourceChanged(null);

            Logging.LogVerbose(() => "FileConfigProvider.ReadChangedConfigFile. Config has been changed and issued notifications.");
        }

        // For consumption of FileSystemWatcher event
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Every watcher event goes through the debounce, so a save that raises several events
            // causes one reload rather than several.
            _debouncedReinitializeSources.Invoke();
        }
    }
}
