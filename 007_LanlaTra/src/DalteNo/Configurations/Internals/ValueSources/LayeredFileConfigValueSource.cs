/*
 * Builds one merged key/value view from an ordered list of YAML config files, where the first file
 * in the finder's order wins for each key. Initialize parses every listed file, keeps an empty
 * entry for missing or unparsable ones, and rebuilds the cache that all lookups read.
 * StartMonitoringForChanges must run after Initialize; it watches each listed file, and a change
 * re-parses only that file, with retries, before rebuilding the whole cache. Each rebuild runs
 * under one lock and is followed by change notification, validation that merges per-file syntax
 * issues with validator issues, and moved-key logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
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
    /// A file source which aggregates the contents in a given yaml file and its parents.
    /// This source is layered on top of other file sources (e.g. features files, legacy config files)
    /// and requires a <see cref="ILayeredConfigFileFinder"/> to retrieve its own source of config files to read.
    /// </summary>
    public class LayeredFileConfigValueSource : ValueSource, ILayeredFileConfigValueSource
    {
        /// <summary>
        /// NLog's null logger discards every message, so the Debug, Trace, Info and Warn calls in
        /// this class write nothing.
        /// </summary>
        private static readonly ILogger Logger = NLog.LogManager.CreateNullLogger();

        private readonly ILayeredConfigFileFinder _configFileFinder;
        private readonly IFileWrap _fileWrap;
        private readonly IFileWatcherFactory _fileWatcherWrapFactory;
        private readonly IDebounceFactory _debounceFactory;
        private readonly IYamlParser _yamlParser;
        private readonly IMovedKeyLogger _movedKeyLogger;
        private readonly IConfigValidator _configValidator;

        /// <summary>
        /// This is used as a global lock around updates to _fileCache.
        /// </summary>
        private readonly object _updateLock = new object();

        /// <summary>
        /// This list should be in order of highest precedence to lowest precedence.
        /// Note: This member should never be null. Initialize should be called before using any other methods and will reinitialize
        /// this property.
        /// </summary>
        private IReadOnlyList<ParsedYamlFile> _allYamlFiles = Array.Empty<ParsedYamlFile>();

        /// <summary>
        /// Holds values resolved from files along with the file they came from.
        /// Note: This member should never be null.
        /// </summary>
        private IDictionary<string, ActiveSetting> _fileCache = new Dictionary<string, ActiveSetting>();

        /// <summary>
        /// Holds only the paths that existed and parsed during Initialize, in finder order; missing
        /// or broken files are left out.
        /// </summary>
        public IReadOnlyCollection<string> ResolvedFileLocations
        {
            get;
            private set;
        } = Array.Empty<string>();

        /// <summary>
        /// file path : list of config issues found in that file.
        /// </summary>
        private IDictionary<string, List<ConfigIssue>> _fileIssues = new Dictionary<string, List<ConfigIssue>>();

        public LayeredFileConfigValueSource(
            ILayeredConfigFileFinder configFileFinder,
            IFileWrap fileWrap,
            IFileWatcherFactory fileWatcherWrapFactory,
            IDebounceFactory debounceFactory,
            YamlParser yamlParser,
            IMovedKeyLogger movedKeyLogger,
            IConfigValidator configValidator)
        {
            this._configFileFinder = configFileFinder;
            this._fileWrap = fileWrap;
            this._fileWatcherWrapFactory = fileWatcherWrapFactory;
            this._debounceFactory = debounceFactory;
            this._yamlParser = yamlParser;
            this._movedKeyLogger = movedKeyLogger;
            this._configValidator = configValidator;
        }

        public override bool TryGetValue(string key, out string value)
        {
            return TryGetValue(key, out value, out _);
        }

        /// <summary>
        /// Reads the current cache without taking the lock, which works because a rebuild swaps in
        /// a whole new dictionary rather than editing the old one.
        /// </summary>
        public bool TryGetValue(
            string key,
            [NotNullWhen(true)] out string? value,
            [NotNullWhen(true)] out ConfigFileLocation? source)
        {
            if (_fileCache.TryGetValue(key, out var activeSetting))
            {
                source = activeSetting.Source;
                value = activeSetting.Setting.Value;
                // A key present with a null YAML value returns false while source still points at
                // its file, so callers must not assume source is null on false.
                return value != null;
            }

            value = null;
            source = null;
            return false;
        }

        /// <summary>
        /// Missing and broken files still get an entry with no values, so their list position is
        /// kept and a later file watcher can fill them in.
        /// </summary>
        public override void Initialize()
        {
            var locations = _configFileFinder.GetConfigFileLocations();
            var parsedYamlFiles = new List<ParsedYamlFile>();
            var resolvedLocations = new List<string>();

            foreach (var configFileLocation in locations)
            {
                if (TryParseFile(configFileLocation.Path, out var keyValuePairs, out var fileExists))
                {
                    Logger.Debug(() => $"Using yaml config file from '{configFileLocation.Path}'.");
                    resolvedLocations.Add(configFileLocation.Path);
                }
                else
                {
                    // The empty dictionary replaces the null out value so UpdateFileCache can
                    // iterate every file without null checks.
                    keyValuePairs = new Dictionary<string, YamlSetting>();

                    // Only report yaml syntax errors on files that do exist
                    if (fileExists)
                    {
                        // Overwrites any earlier issue list for this path, so one file never holds
                        // more than this single syntax issue.
                        _fileIssues[configFileLocation.Path] = new List<ConfigIssue>(
                            new []
                            {
                                new ConfigIssue(
                                    ConfigErrorType.InvalidYamlSyntax,
                                    new ConfigSetting("enable", null),
                                    null,
                                    $"yaml-config[{configFileLocation.Path}]")
                            });
                    }
                }

                // List order follows the finder's order, which UpdateFileCache treats as highest
                // to lowest precedence.
                parsedYamlFiles.Add(new ParsedYamlFile(configFileLocation, keyValuePairs));
            }

            _allYamlFiles = parsedYamlFiles.AsReadOnly();

            UpdateFileCache();
            // Set only after the cache rebuild, so the two reflect the same parse.
            ResolvedFileLocations = resolvedLocations.AsReadOnly();
        }

        /// <summary>
        /// Returns false both for a missing file and for any read or parse failure; fileExists
        /// tells the caller which case happened.
        /// </summary>
        private bool TryParseFile(
            string filePath,
            [NotNullWhen(true)] out IDictionary<string, YamlSetting>? keyValuePairs,
            out bool fileExists)
        {
            bool success;
            fileExists = false;

            try
            {
                if (!_fileWrap.Exists(filePath))
                {
                    keyValuePairs = null;
                    return false;
                }

                // Set before opening, so a failure while opening or reading an existing file is
                // reported as fileExists true and recorded as a YAML syntax issue.
                fileExists = true;
                using var fileStream = _fileWrap.OpenRead(filePath);
                keyValuePairs = _yamlParser.Parse(fileStream, out _);
                success = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"A handled exception occurred while reading and parsing the configuration file '{Log.Mask(filePath)}'.");
                keyValuePairs = null;
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Must see _allYamlFiles ordered from highest to lowest precedence, since the first file
        /// to supply a key wins.
        /// </summary>
        private void UpdateFileCache()
        {
            lock (_updateLock)
            {
                var effectiveConfig = new Dictionary<string, ActiveSetting>();

                // Here, files should be sorted from highest-precedence to lowest-precedence
                foreach (var yamlFile in _allYamlFiles)
                {
                    foreach (var parsedSetting in yamlFile.Values)
                    {
                        // First writer wins: if file A has x=1 and file B after it has x=2 and
                        // y=3, the result is x=1 from A and y=3 from B.
                        if (!effectiveConfig.ContainsKey(parsedSetting.Key))
                        {
                            effectiveConfig.Add(
                                parsedSetting.Key,
                                new ActiveSetting(parsedSetting.Value, yamlFile.Location));

                            Logger.Trace(() => $"Using '{parsedSetting.Key}' from '{yamlFile.Location.Path}'");
                        }
                    }
                }

                // The new dictionary is in place before OnSourceChanged runs, so any read through
                // TryGetValue during that call sees the new values.
                _fileCache = effectiveConfig;
                Logger.Trace(() => $"A total of {effectiveConfig.Count} keys were sourced from the configuration file(s) and are now active.");
                OnSourceChanged();
                Validate(effectiveConfig);
                LogMovedKeys(effectiveConfig);
            }
        }

        private void Validate(Dictionary<string, ActiveSetting> newCache)
        {
            var allSettings = newCache.Values.Select(x => x.Setting).ToList<ConfigSetting>();
            var topLevelIssues = _configValidator.Validate(allSettings, "yaml-config");

            // File-level syntax issues come first in the combined list, followed by issues the
            // validator reports for the merged settings.
            var fileLevelIssues = _fileIssues.Values.SelectMany(x => x);
            IEnumerable<ConfigIssue>? allIssues = null;

            if (fileLevelIssues != null)
            {
                allIssues = allIssues?.Concat(fileLevelIssues) ?? fileLevelIssues;
            }

            if (topLevelIssues != null)
            {
                allIssues = allIssues?.Concat(topLevelIssues) ?? topLevelIssues;
            }

            Issues = allIssues?.ToList();

            if (Issues == null)
            {
                return;
            }

            foreach (var configIssue in Issues)
            {
                // Passing the ToString method group defers building the message text to the
                // logger.
                Logger.Warn(configIssue.ToString);
            }
        }

        /// <summary>
        /// Start monitoring the given config file locations for changes to keep the POCO updated with their contents.
        /// </summary>
        public override void StartMonitoringForChanges(IConfiguration config)
        {
            // The setting is read from the passed configuration, not from this source's own cache.
            if (!ConfigurationExtensions.GetBoolValue(config, "agent.dotnet.enable_file_watching"))
            {
                Logger.Info("Monitoring configuration files for changes has been disabled via agent.dotnet.enable_file_watching setting.");
                return;
            }

            // Missing files are watched as well, since their entries stay in _allYamlFiles;
            // creating such a file later triggers a reload through the Created event.
            foreach (var yamlFilePath in _allYamlFiles.Select(x => x.Location.Path))
            {
                StartWatchingForChanges(yamlFilePath, () => HandleChangedConfigFile(yamlFilePath));
            }
        }

        /// <summary>
        /// Watches the parent directory filtered to the file name, so the directory must exist when
        /// this runs even if the file does not.
        /// </summary>
        private void StartWatchingForChanges(string fileLocation, Action changeHandler)
        {
            var fileName = Path.GetFileName(fileLocation);
            var dirName = Path.GetDirectoryName(fileLocation);
            // All three watcher events below invoke this one object, built with the change handler
            // and 2000, so they share its timing.
            var fileEventThrottler = _debounceFactory.Create(changeHandler, 2000);

            if (dirName == null)
            {
                Logger.Warn(() => $"Failed to start watching file '{fileLocation}', file directory unknown.");
                return;
            }

            // If neither file or directory exists at the start, we won't be able to watch for file changes.
            if (!_fileWrap.DirectoryExists(Path.GetDirectoryName(fileLocation)))
            {
                Logger.Warn($"Failed to start watching file '{fileLocation}' for changes because neither the file nor the parent directory exist.");
                return;
            }

            try
            {
                var fileWatcherWrap = _fileWatcherWrapFactory.Create();
                fileWatcherWrap.Filter = fileName;
                fileWatcherWrap.Path = dirName;
                fileWatcherWrap.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                // Deletion is not subscribed, so removing a file does not trigger a reload and its
                // last parsed values stay active.
                fileWatcherWrap.Changed += (_, _) => fileEventThrottler.Invoke();
                fileWatcherWrap.Created += (_, _) => fileEventThrottler.Invoke();
                fileWatcherWrap.Renamed += (_, _) => fileEventThrottler.Invoke();
                fileWatcherWrap.EnableRaisingEvents = true;
                Logger.Trace(() => $"Watching '{fileLocation}' for changes.");
            }
            catch (Exception e)
            {
                Logger.Warn($"Failed to start watching file '{fileLocation}' for changes: {e}");
            }
        }

        /// <summary>
        /// Runs once per debounced change and re-parses only this file, then rebuilds the full
        /// cache from every file's stored values.
        /// </summary>
        private void HandleChangedConfigFile(string fileLocation)
        {
            Logger.Trace(() => $"A change to '{fileLocation}' was detected, waiting for the dust to settle.");

            // Five tries about 0.5 s then 1 s apart, well inside ten seconds in all.
            var retryStrategy = new ExponentialBackoffRetryStrategy(
                numAttempts: 5,
                deltaBackoff: 500,
                minBackoff: 0,
                maxBackoff: 1000);

            // Uses ordinal path matching against the paths StartMonitoringForChanges took from
            // this list; Single throws if the same path was listed twice.
            var toEdit = _allYamlFiles
                .Single(x => string.Equals(x.Location.Path, fileLocation, StringComparison.Ordinal));

            foreach (var retryInMs in retryStrategy.NextRetry())
            {
                if (TryParseFile(fileLocation, out var keyValuePairs, out var fileExists))
                {
                    Logger.Debug(() => $"Using updated yaml config file '{fileLocation}'.");
                    // Replaces the values in place, so the file keeps its precedence position in
                    // _allYamlFiles.
                    toEdit.Values = keyValuePairs;
                    lock (_updateLock)
                    {
                        _fileIssues.Remove(fileLocation);
                    }
                    // Called outside the lock taken just above, because UpdateFileCache takes the
                    // same lock itself.
                    UpdateFileCache();
                    return;
                }

                lock (_updateLock)
                {
                // On failure the cache is not rebuilt, so a newly recorded or cleared issue only
                // reaches Issues at the next successful rebuild.
                if (fileExists)
                {
                    _fileIssues[fileLocation] = new List<ConfigIssue>(
                        new []
                        {
                            new ConfigIssue(
                                ConfigErrorType.InvalidYamlSyntax,
                                new ConfigSetting("enable", null),
                                null,
                                $"yaml-config[{fileLocation}]")
                        });
                }
                else
                {
                    // A vanished file drops its syntax issue, but its previous values stay in
                    // toEdit and remain in the cache.
                    _fileIssues.Remove(fileLocation);
                }
                }

                // Also sleeps after the last failed attempt before giving up.
                Thread.Sleep(retryInMs);
            }

            Logger.Warn(() => $"Failed to read '{fileLocation}' after multiple attempts. " +
                              $"Waiting until the next change to attempt parsing the file again.");
        }

        /// <summary>
        /// Runs once per rebuild, for every active key, so each key reaches the moved-key logger
        /// again after every reload.
        /// </summary>
        private void LogMovedKeys(Dictionary<string, ActiveSetting> newCache)
        {
            foreach (var entry in newCache)
            {
                _movedKeyLogger.LogKeyIfMoved(entry.Key, entry.Value.Setting, "yaml-config");
            }
        }

        /// <summary>
        /// Pairs a file's location with its parsed values; Values is settable so a reload can swap
        /// the contents while the object keeps its place in the list.
        /// </summary>
        private class ParsedYamlFile
        {
            public ConfigFileLocation Location { get; }

            public IDictionary<string, YamlSetting> Values { get; set; }

            public ParsedYamlFile(ConfigFileLocation location, IDictionary<string, YamlSetting> values)
            {
                Location = location;
                Values = values;
            }
        }

        /// <summary>
        /// Records which file supplied the winning value so TryGetValue can report its source.
        /// </summary>
        private record ActiveSetting(YamlSetting Setting, ConfigFileLocation Source);
    }
}
