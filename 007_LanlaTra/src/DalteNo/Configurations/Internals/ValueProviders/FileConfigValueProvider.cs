/*
 * Resolves configuration values from one or more config files, trying each file in the order the
 * finder returns them and taking the first non-empty value. The outer provider checks a request's
 * Common dialect keys and then its LegacyCommon keys against a private aggregate source, which
 * holds one per-file source for each location found. The aggregate also passes change monitoring
 * on to each file source and builds the effective-config report from every valid file. Sources
 * stays empty until Initialize runs, so any lookup made before that finds nothing.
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
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class FileConfigValueProvider : ValueProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("FileConfigValueProvider");
        private readonly AggregateFileConfigValueSource _source;

        public override int Order => 30;
        public override string FriendlyName => "yaml-config";
        public override string FriendlyMetadata => _source.ConfigFilePath;

        public FileConfigValueProvider(
            IConfigFileFinder configFileFinder,
            IFileConfigValueSourceFactory sourceFactory,
            ITranslationBuilder translationBuilder)
        {
            _source = new AggregateFileConfigValueSource(configFileFinder, sourceFactory, translationBuilder);
            // The same aggregate is also kept in a typed field so this class can call its
            // three-out TryGetValue and read its joined ConfigFilePath.
            Source = _source;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // The key loop is outside the file loop, so a Common key found in the last file beats
            // a LegacyCommon key found in the first file.
            var translations = request.GetDialect(KeyDialect.Common)
                .Concat(request.GetDialect(KeyDialect.LegacyCommon));

            foreach (var translation in translations)
            {
                // An empty value counts as not found, so the search moves on to the next
                // translated key.
                if (_source.TryGetValue(translation.Key, out var value, out var location) &&
                    !string.IsNullOrEmpty(value))
                {
                    return Handled(value, translation, location.Path);
                }
            }

            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            _source.PopulateEffectiveConfig(effectiveConfig, keys);
        }

        [DoNotAutoRegister]
        private class AggregateFileConfigValueSource : IFileConfigValueSource
        {
            private readonly IConfigFileFinder _configFileFinder;
            private readonly IFileConfigValueSourceFactory _sourceFactory;
            private readonly ITranslationBuilder _translationBuilder;

            /// <summary>
            /// Joins the paths of valid files with semicolons, e.g. valid a.yml and b.yml give
            /// "a.yml;b.yml". Invalid files are left out, and no valid file gives an empty string.
            /// </summary>
            public string ConfigFilePath => string.Join(";", 
                Sources.Where(x => x.IsConfigFileValid).Select(x => x.ConfigFilePath));

            public bool IsConfigFileValid => Sources.Any(x => x.IsConfigFileValid);

            /// <summary>
            /// Stays false after Initialize if the finder returned no locations.
            /// </summary>
            public bool IsInitialized => Sources.Any();

            /// <summary>
            /// A source with a null issue list adds nothing, and a new list is built on each read.
            /// </summary>
            public List<ConfigIssue> Issues => Sources.SelectMany(x => x.Issues ?? Enumerable.Empty<ConfigIssue>()).ToList();

            public event EventHandler<SourceChangedEventArgs> SourceChanged;

            public List<IFileConfigValueSource> Sources { get; } = new List<IFileConfigValueSource>();

            public AggregateFileConfigValueSource(IConfigFileFinder configFileFinder, 
                IFileConfigValueSourceFactory sourceFactory,
                ITranslationBuilder translationBuilder)
            {
                _configFileFinder = configFileFinder;
                _sourceFactory = sourceFactory;
                _translationBuilder = translationBuilder;
            }

            public void Initialize()
            {
                foreach (var location in _configFileFinder.GetConfigFileLocations())
                {
                    var source = _sourceFactory.Create(location);

                    // This reads the aggregate's delegate as it stands now, so handlers added to
                    // SourceChanged after Initialize are not attached to existing sources, and a
                    // null delegate attaches nothing.
                    source.SourceChanged += SourceChanged;
                    // A source is added only after its own Initialize returns. If that throws, the
                    // source is not added and later locations are not processed.
                    source.Initialize();

                    Sources.Add(source);
                }
            }

            /// <summary>
            /// Only sources already added are monitored, so this must follow Initialize.
            /// </summary>
            public void StartMonitoringForChanges(IConfiguration config)
            {
                foreach (var source in Sources)
                {
                    source.StartMonitoringForChanges(config);
                }
            }

            public bool TryGetValue(string key, out string value)
            {
                return TryGetValue(key, out value, out var _);
            }

            public bool TryGetValue(string key, [NotNullWhen(true)] out string value,
                [NotNullWhen(true)] out ConfigFileLocation source)
            {
                // The first file in finder order with a non-empty value wins, and a file holding
                // an empty value does not stop the search.
                foreach (var configSource in Sources)
                {
                    if (configSource.TryGetValue(key, out value, out source) && !string.IsNullOrEmpty(value))
                    {
                        return true;
                    }
                }

                // Both outs are reset, so a miss returns nulls rather than the last file's
                // results.
                value = null;
                source = null;
                return false;
            }

            public void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
            {
                foreach (var source in Sources.Where(x => x.IsConfigFileValid))
                {
                    var filePath = source.ConfigFilePath;

                    // A file path already in the report is skipped whole, and none of its values
                    // are added again.
                    if (effectiveConfig.UserConfigFiles.ContainsKey(filePath))
                    {
                        Logger.Trace(() => $"Not adding '{filePath}' to 'UserConfigFiles' because it already exists.");
                        continue;
                    }

                    var configFile = new EffectiveConfigFile { FilePath = filePath };

                    foreach (var key in keys)
                    {
                        // Guards against the same key appearing twice in keys.
                        if (configFile.Values.ContainsKey(key))
                        {
                            Logger.Trace(() => $"Not adding '{key}' to 'Values' (for '{filePath}') because it already exists.");
                            continue;
                        }
                       
                        // The translated names are tried in order, and only the first one this
                        // file holds is recorded for the key.
                        var dialects = _translationBuilder.Build(key);
                        foreach (var dialect in dialects.TranslatedDialects)
                        {
                            if (source.TryGetValue(dialect.Key, out var value))
                            {
                                var configValue = new EffectiveConfigValue
                                {
                                    CanonicalName = key,
                                    Name = dialect.Key,
                                    Value = value,
                                    Source = EffectiveConfigSource.UserConfigurationFile,
                                    FileName = filePath
                                };

                                Logger.Debug(() => $"Adding '{key}'='{value}' to 'Values' (for '{filePath}').");
                                configFile.Values.Add(key, configValue);

                                // If a key is in both a.yml and b.yml, each file lists it under
                                // its own Values, but EffectiveConfigValues keeps a.yml's entry
                                // because valid files are visited in Sources order.
                                if (effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                                {
                                    Logger.Trace(() => $"Not adding '{key}' to 'EffectiveConfigValues' because it already exists.");
                                    break;
                                }
                                Logger.Debug(() => $"Adding '{key}'='{value}' to 'EffectiveConfigValues'.");
                                effectiveConfig.EffectiveConfigValues.Add(key, configValue);

                                break;
                            }
                        }
                    }

                    // The file is recorded even when none of the keys matched, so it appears with
                    // empty Values.
                    effectiveConfig.UserConfigFiles.Add(filePath, configFile);
                }
            }
        }
    }
}
