/*
 * Answers configuration lookups and fills the effective-config report from an internal value
 * source, marking anything it contributes as a default value. HandleRequest returns the first of
 * the request's Common-dialect keys that the source holds. PopulateEffectiveConfig translates each
 * canonical key into dialect names and records the first one found. Keys already present in
 * EffectiveConfigValues are left untouched, so whatever was written there before this call keeps
 * precedence.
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
    public class InternalValueProvider : ValueProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(InternalValueProvider));
        private readonly ITranslationBuilder _translationBuilder;

        public override int Order => 60;
        public override string FriendlyName => "internal";

        public InternalValueProvider(InternalConfigValueSource source, ITranslationBuilder translationBuilder)
            : base(source)
        {
            _translationBuilder = translationBuilder;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Dialects are tried in the order the request yields them; with keys X then Y both in
            // the source, X's value is returned and Y is never read.
            foreach (var dialect in request.GetDialect(KeyDialect.Common))
            {
                // A null Source makes the null-conditional call yield null, which ?? turns into
                // false, so a provider without a source reports NotFound.
                if (Source?.TryGetValue(dialect.Key, out string result) ?? false)
                {
                    return Handled(result, dialect, FriendlyName);
                }
            }
            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                if (effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                {
                    Logger.Trace(() => $"Not adding '{key}' to 'EffectiveConfigValues' because it already exists.");
                }
                else
                {
                    foreach (var dialect in _translationBuilder.Build(key).TranslatedDialects)
                    {
                        if (Source?.TryGetValue(dialect.Key, out string result) ?? false)
                        {
                            Logger.Debug(() => $"Adding '{key}'='{result}' to 'EffectiveConfigValues'.");
                            effectiveConfig.EffectiveConfigValues.Add(key, new EffectiveConfigValue
                            {
                                CanonicalName = key,
                                Name = dialect.Key,
                                Value = result,
                                Source = EffectiveConfigSource.DefaultValue
                            });
                            // Stops at the first translated dialect found, so later dialect names
                            // for the same key cannot attempt a second Add for it.
                            break;
                        }
                    }
                }
            }
        }
    }
}
