using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// The values of one YAML configuration file. A file that is missing gives no values; a file
    /// that does not parse gives no values and an InvalidYamlSyntax issue. Once monitoring has
    /// started, a change to the file is read again (after a pause, so that bursts of change
    /// events cause one read) and raises SourceChanged.
    /// </summary>
    public class FileConfigValueSource : ValueSource, IFileConfigValueSource
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FileConfigValueSource");

        private readonly IFileWrap _fileWrap;
        private readonly IFileWatcherFactory _fileWatcherFactory;
        private readonly IDebounceFactory _debounceFactory;
        private readonly IYamlParser _yamlParser;
        private readonly IMovedKeyLogger _movedKeyLogger;
        private readonly IConfigValidator _configValidator;
        private readonly ConfigFileLocation _location;
        private readonly object _updateLock = new object();

        private IDictionary<string, YamlSetting> _values = new Dictionary<string, YamlSetting>();
        private IFileWatcherWrap _fileWatcher;

        public FileConfigValueSource(
            IFileWrap fileWrap,
            IFileWatcherFactory fileWatcherFactory,
            IDebounceFactory debounceFactory,
            IYamlParser yamlParser,
            IMovedKeyLogger movedKeyLogger,
            IConfigValidator configValidator,
            ConfigFileLocation location)
        {
            _fileWrap = fileWrap;
            _fileWatcherFactory = fileWatcherFactory;
            _debounceFactory = debounceFactory;
            _yamlParser = yamlParser;
            _movedKeyLogger = movedKeyLogger;
            _configValidator = configValidator;
            _location = location;
        }

        public string ConfigFilePath => _location.Path;

        public bool IsConfigFileValid { get; private set; }

        public override void Initialize()
        {
            ReadFile();
            IsInitialized = true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            return TryGetValue(key, out value, out _);
        }

        public bool TryGetValue(string key, out string value, out ConfigFileLocation source)
        {
            if (_values.TryGetValue(key, out var setting) && setting.Value != null)
            {
                value = setting.Value;
                source = _location;
                return true;
            }

            value = null;
            source = null;
            return false;
        }

        public override void StartMonitoringForChanges(IConfiguration config)
        {
            if (!ConfigurationExtensions.GetBoolValue(config, "agent.dotnet.enable_file_watching"))
            {
                Logger.Info(() => $"Not watching '{ConfigFilePath}' for changes: agent.dotnet.enable_file_watching is off.");
                return;
            }

            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (directory == null || !_fileWrap.DirectoryExists(directory))
            {
                Logger.Warn(() => $"Cannot watch '{ConfigFilePath}' for changes: its directory does not exist.");
                return;
            }

            var debounce = _debounceFactory.Create(ReadChangedFile, 2000);
            _fileWatcher = _fileWatcherFactory.Create();
            _fileWatcher.Path = directory;
            _fileWatcher.Filter = Path.GetFileName(ConfigFilePath);
            _fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            _fileWatcher.Changed += (_, _) => debounce.Invoke();
            _fileWatcher.Created += (_, _) => debounce.Invoke();
            _fileWatcher.Renamed += (_, _) => debounce.Invoke();
            _fileWatcher.EnableRaisingEvents = true;
            Logger.Trace(() => $"Watching '{ConfigFilePath}' for changes.");
        }

        /// <summary>
        /// A file still being written may not parse at once, so the read is tried a few times;
        /// until it succeeds the values read before stay in use.
        /// </summary>
        private void ReadChangedFile()
        {
            var retryStrategy = new ExponentialBackoffRetryStrategy(5, 500, 1000, 10000);
            foreach (var delayMs in retryStrategy.NextRetry())
            {
                if (ReadFile() || !_fileWrap.Exists(ConfigFilePath))
                {
                    OnSourceChanged();
                    return;
                }

                Thread.Sleep(delayMs);
            }

            Logger.Warn(() => $"Could not read '{ConfigFilePath}' after it changed; the values read before stay in use.");
        }

        private bool ReadFile()
        {
            lock (_updateLock)
            {
                if (!_fileWrap.Exists(ConfigFilePath))
                {
                    _values = new Dictionary<string, YamlSetting>();
                    IsConfigFileValid = false;
                    Issues = null;
                    return false;
                }

                try
                {
                    using (var stream = _fileWrap.OpenRead(ConfigFilePath))
                    {
                        _values = _yamlParser.Parse(stream, out _);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn(e, () => $"Could not parse the configuration file '{ConfigFilePath}'.");
                    IsConfigFileValid = false;
                    Issues = new List<ConfigIssue>
                    {
                        new ConfigIssue(ConfigErrorType.InvalidYamlSyntax, new ConfigSetting("enable"), null, $"yaml-config[{ConfigFilePath}]")
                    };
                    return false;
                }

                IsConfigFileValid = true;
                Logger.Debug(() => $"Read {_values.Count} settings from '{ConfigFilePath}'.");
                Issues = _configValidator.Validate(_values.Values.ToList<ConfigSetting>(), $"yaml-config[{ConfigFilePath}]");
                foreach (var entry in _values)
                {
                    _movedKeyLogger.LogKeyIfMoved(entry.Key, entry.Value, "yaml-config");
                }

                return true;
            }
        }
    }
}
