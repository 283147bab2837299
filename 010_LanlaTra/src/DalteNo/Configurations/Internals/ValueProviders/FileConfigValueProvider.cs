/*
 * Serves configuration values that come from one or more config files, through a private aggregate
 * that owns one value source per file location. The aggregate asks the finder for locations and
 * builds a source for each through the factory. It forwards each source's change event, then
 * initializes the source, in the order the locations are found. Request lookups try the request's
 * translated keys in turn and return the first non-empty value, with that file's path.
 * Effective-config population walks the valid files in list order, records each file's values, and
 * fills the global table only for keys not already present.
 */
using DalteNo.Autofac;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public partial class FileConfigValueProvider : ValueProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FileConfigValueProvider));
        private readonly AggregateFileConfigValueSource _source;

        public override int Order { get { return 30; } }

        public override string FriendlyName { get { return "yaml-config"; } }

        /// <summary>
        /// Semicolon-joined paths of the valid files only, or an empty string when none are valid.
        /// </summary>
        public override string FriendlyMetadata { get { return _source.ConfigFilePath; } }

        public FileConfigValueProvider(IConfigFileFinder configFileFinder, IFileConfigValueSourceFactory sourceFactory, ITranslationBuilder translationBuilder) : base()
        {
            _source = new AggregateFileConfigValueSource(configFileFinder, sourceFactory, translationBuilder);
            // Exposes the aggregate through the base class's Source property as well, so both
            // views share one set of sources.
            Source = _source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Common-dialect keys are tried before LegacyCommon ones, so a Common spelling found
            // in the files hides any legacy spelling of the same setting.
            foreach (var translatedDialect in request.GetDialect(KeyDialect.Common).Concat(request.GetDialect(KeyDialect.LegacyCommon)))
            {
                // An empty value counts as a miss, so a key set to "" falls through to the next
                // translated key and can end in NotFound.
                if (_source.TryGetValue(translatedDialect.Key, out var value, out var location)
                    && !string.IsNullOrEmpty(value))
                {
                    return Handled(value, translatedDialect, location.Path);
                }
            }

            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            _source.PopulateEffectiveConfig(effectiveConfig, keys);
        }

        [DoNotAutoRegister]
        private partial class AggregateFileConfigValueSource : IFileConfigValueSource
        {
            private readonly IConfigFileFinder _configFileFinder;
            private readonly IFileConfigValueSourceFactory _sourceFactory;
            private readonly ITranslationBuilder _translationBuilder;

            public string ConfigFilePath => string.Join(";", Sources.Where(x => x.IsConfigFileValid).Select(x => x.ConfigFilePath));

            public bool IsConfigFileValid => Sources.Any(x => x.IsConfigFileValid);

            /// <summary>
            /// Stays false after Initialize when the finder yields no locations.
            /// </summary>
            public bool IsInitialized => Sources.Any();

            public List<ConfigIssue> Issues
            {
                get
                {
                    // A source whose Issues is null adds nothing; each read builds a new list.
                    return Sources.SelectMany(x => x.Issues ?? Enumerable.Empty<ConfigIssue>()).ToList();
                }
            }

            public event EventHandler<SourceChangedEventArgs> SourceChanged;

            public List<IFileConfigValueSource> Sources { get; } = new List<IFileConfigValueSource>();

            public AggregateFileConfigValueSource(IConfigFileFinder configFileFinder, IFileConfigValueSourceFactory sourceFactory, ITranslationBuilder translationBuilder)
            {
                _configFileFinder = configFileFinder;
                _sourceFactory = sourceFactory;
                _translationBuilder = translationBuilder;
            }

            /// <summary>
            /// Each call appends a fresh source per location, so a second call would leave
            /// duplicate sources in the list.
            /// </summary>
            public void Initialize()
            {
                foreach (var location in _configFileFinder.GetConfigFileLocations())
                {
                    IFileConfigValueSource source = _sourceFactory.Create(location);
                    // Subscribes the aggregate event's handlers as they stand at this moment.
                    // Handlers attached to the aggregate after Initialize are not forwarded from
                    // the per-file sources.
                    source.SourceChanged += SourceChanged;
                    source.Initialize();

                    // The source is added only after its Initialize returns. If Initialize throws,
                    // that source and any later locations are never added.
                    Sources.Add(source);
                }
            }

            public void StartMonitoringForChanges(IConfiguration config)
            {
                foreach (var source in Sources)
                {
                    source.StartMonitoringForChanges(config);
                }
            }

            public bool TryGetValue(string key, out string value)
            {
                return TryGetValue(key, out value, out _);
            }

            public void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
            {
                // Invalid files contribute nothing, not even an empty entry in UserConfigFiles.
                foreach (var source in Sources.Where(x => x.IsConfigFileValid))
                {
                    var filePath = source.ConfigFilePath;

                    // A path already recorded is skipped whole, whether it came from an earlier
                    // call or appears twice in Sources.
                    if (!effectiveConfig.UserConfigFiles.ContainsKey(filePath))
                    {
                        var configFile = new EffectiveConfigFile
                        {
                            FilePath = filePath,
                        };

                        foreach (var key in keys)
                        {
                            // Guards against repeated entries in keys. For example, with keys
                            // ["a", "a"], only the first "a" is looked up.
                            if (configFile.Values.ContainsKey(key))
                            {
                                Logger.Trace(() => $"Not adding '{key}' to 'Values' (for '{filePath}') because it already exists.");
                                continue;
                            }

                            foreach (var translatedDialect in _translationBuilder.Build(key).TranslatedDialects)
                            {
                                // Unlike HandleRequest, only presence is checked here, so an empty
                                // value is still recorded.
                                if (!source.TryGetValue(translatedDialect.Key, out var value))
                                {
                                    continue;
                                }

                                Logger.Debug(() => $"Adding '{key}'='{value}' to 'Values' (for '{filePath}').");
                                var effectiveValue = new EffectiveConfigValue
                                {
                                    CanonicalName = key,
                                    Name = translatedDialect.Key,
                                    Value = value,
                                    Source = EffectiveConfigSource.UserConfigurationFile,
                                    FileName = filePath,
                                };

                                configFile.Values.Add(key, effectiveValue);

                                // Sources are walked in list order, so the first valid file that
                                // has the key sets the effective value. Later files still show
                                // their own value under their file entry.
                                if (!effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                                {
                                    Logger.Debug(() => $"Adding '{key}'='{value}' to 'EffectiveConfigValues'.");
                                    effectiveConfig.EffectiveConfigValues.Add(key, effectiveValue);
                                }
                                else
                                {
                                    // Verbose
                                    Logger.Trace(() => $"Not adding '{key}' to 'EffectiveConfigValues' because it already exists.");
                                }

                                // Stops at the first translated key found, so each canonical key
                                // gets at most one value per file.
                                break;
                            }
                        }

                        // The file is recorded even if none of the keys matched, giving it an
                        // empty Values map.
                        effectiveConfig.UserConfigFiles.Add(filePath, configFile);
                    }
                    else
                    {
                        Logger.Trace(() => $"Not adding '{filePath}' to 'UserConfigFiles' because it already exists.");
                    }
                }
            }
        }
    }
}
