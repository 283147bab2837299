/*
 * Answers configuration lookups from the wrapped default-values source and adds defaults to an
 * effective-config report. HandleRequest tries the request's Common-dialect translations in order
 * and returns the first one the source knows. PopulateEffectiveConfig translates each key itself
 * through the translation builder and records at most one default per key. It never replaces an
 * entry already in the report.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// A wrapper to provide additional functionality around values originating from <see cref="DefaultValueSource"/>.
    /// </summary>
    public class DefaultValueProvider : ValueProvider
    {
        public override int Order => 1000;
        /// <summary>
        /// This name is handed to Handled as the label for where a returned value came from.
        /// </summary>
        public override string FriendlyName => "defaults";

        private static ILogger Logger { get; } = NLogManager.CreateLogger(nameof(DefaultValueProvider));

        private readonly ITranslationBuilder _translationBuilder;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="source">The value source to wrap.</param>
        /// <param name="translationBuilder">The builder to be used to get translation information about keys.</param>
        public DefaultValueProvider(DefaultValueSource source, ITranslationBuilder translationBuilder) : base(source)
        {
            _translationBuilder = translationBuilder;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var translated in request.GetDialect(KeyDialect.Common))
            {
                // A null Source counts as a miss for every key, so the method ends in NotFound
                // instead of throwing.
                if (Source == null || !Source.TryGetValue(translated.Key, out var value))
                {
                    continue;
                }

                return Handled(value, translated, FriendlyName);
            }

            // Reached when no translation matched, including when the Common dialect yields no
            // translations at all.
            return NotFound();
        }

        /// <inheritdoc />
        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                // Entries already present, such as ones written earlier by other providers, win
                // over defaults. The check also keeps the later Add from meeting a duplicate key.
                if (effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                {
                    Logger.Trace(() => $"Not adding '{key}' to 'EffectiveConfigValues' because it already exists.");
                    continue;
                }

                // Unlike HandleRequest, every translated dialect from the builder is tried here,
                // not only Common.
                var builder = _translationBuilder.Build(key);

                foreach (var translated in builder.TranslatedDialects)
                {
                    string value;

                    if ((Source == null) || !Source.TryGetValue(translated.Key, out value))
                    {
                        continue;
                    }

                    Logger.Trace(() => $"Adding '{key}'='{value}' to 'EffectiveConfigValues'.");
                    // The entry is stored under the canonical key, while Name keeps the
                    // dialect-specific key that actually matched in the source.
                    effectiveConfig.EffectiveConfigValues.Add(key, new EffectiveConfigValue
                    {
                        CanonicalName = key,
                        Name = translated.Key,
                        Value = value,
                        Source = EffectiveConfigSource.DefaultValue
                    });

                    // Stops at the first matching translation, so a key gets one entry or, with no
                    // default anywhere, none.
                    break;
                }
            }
        }
    }
}
