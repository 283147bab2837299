/*
 * Reports values read from a user override file, both as lookup answers and in the
 * effective-config report. HandleRequest goes through the base Source, while
 * PopulateEffectiveConfig uses the typed _source for the file path and values. For each canonical
 * key it records the first translated dialect found in the file under that file's entry in
 * UserConfigFiles. It also adds that value to EffectiveConfigValues unless an earlier entry
 * already claimed the key. A file with no path contributes nothing, and a path already listed is
 * not processed again.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using JetBrains.Annotations;
using NLog;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    [UsedImplicitly]
    public class OverrideFileValueProvider : ValueProvider
    {
        /// <summary>
        /// Typed reference to the same source passed to the base constructor, giving access to
        /// FilePath.
        /// </summary>
        private readonly OverrideFileValueSource _source;
        private readonly ITranslationBuilder _translationBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(OverrideFileValueProvider));

        public override int Order => 0;
        public override string FriendlyName => "override-file";

        public OverrideFileValueProvider(OverrideFileValueSource source, ITranslationBuilder translationBuilder) : base(source)
        {
            _source = source;
            _translationBuilder = translationBuilder;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var dialect in request.GetDialect(KeyDialect.Common))
            {
                if (Source?.TryGetValue(dialect.Key, out string result) ?? false)
                {
                    return Handled(result, dialect, FriendlyName);
                }
            }
            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            var filePath = _source.FilePath;
            if (filePath == null || string.IsNullOrEmpty(_source.FilePath))
                return;
            // Checking UserConfigFiles before doing any work makes a second call for the same path
            // a no-op, so the entry built on the first call stays as it was.
            if (effectiveConfig.UserConfigFiles.ContainsKey(filePath))
            {
                Logger.Trace(() => $"Not adding '{filePath}' to 'UserConfigFiles' because it already exists.");
                return;
            }
            var configFile = new EffectiveConfigFile { FilePath = filePath };
            foreach (var key in keys)
            {
                // configFile is new on each call, so this only fires when keys repeats a name;
                // with keys ["a", "a"] the second "a" is skipped instead of being added twice.
                if (configFile.Values.ContainsKey(key))
                {
                    Logger.Trace(() => $"Not adding '{key}' to 'Values' (for '{filePath}') because it already exists.");
                    continue;
                }
                foreach (var dialect in _translationBuilder.Build(key).TranslatedDialects)
                {
                    if (_source.TryGetValue(dialect.Key, out var result))
                    {
                        var effectiveConfigValue = new EffectiveConfigValue
                        {
                            CanonicalName = key,
                            Name = dialect.Key,
                            Value = result,
                            Source = EffectiveConfigSource.UserConfigurationFile,
                            FileName = _source.FilePath,
                        };
                        Logger.Debug(() => $"Adding '{key}'='{result}' to 'Values' (for '{filePath}').");
                        // The value goes into the file's own list even when EffectiveConfigValues
                        // already has the key, so the file listing shows everything the file sets
                        // while the effective value keeps its earlier source.
                        configFile.Values.Add(key, effectiveConfigValue);
                        if (effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                        {
                            Logger.Trace(() => $"Not adding '{key}' to 'EffectiveConfigValues' because it already exists.");
                            break;
                        }
                        Logger.Debug(() => $"Adding '{key}'='{result}' to 'EffectiveConfigValues'.");
                        effectiveConfig.EffectiveConfigValues.Add(key, effectiveConfigValue);
                        break;
                    }
                }
            }
            // The file is registered even if none of the keys matched, leaving an entry with an
            // empty Values collection.
            effectiveConfig.UserConfigFiles.Add(filePath, configFile);
        }
    }
}
