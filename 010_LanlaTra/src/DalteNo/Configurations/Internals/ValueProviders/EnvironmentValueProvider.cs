/*
 * Looks up configuration values in an environment-backed value source and records them for
 * effective-configuration reporting. HandleRequest tries each environment-dialect key the request
 * offers and returns the first one the source holds, or NotFound when none match.
 * PopulateEffectiveConfig turns each canonical key into its dialects through the translation
 * builder. It records the first dialect found under EnvironmentConfigValues, and adds it to
 * EffectiveConfigValues only when no entry for that key exists yet. Both methods treat a null
 * Source as holding no values.
 */
using System.Collections.Generic;

using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;

using NLog;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    public class EnvironmentValueProvider : ValueProvider
    {
        public override int Order => 10;

        public override string FriendlyName => "environment";

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(EnvironmentValueProvider));

        private readonly ITranslationBuilder _translationBuilder;

        public EnvironmentValueProvider(EnvironmentValueSource source, ITranslationBuilder translationBuilder)
            : base(source)
        {
            _translationBuilder = translationBuilder;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            // Dialects are tried in the order GetDialect yields them, and the first key present
            // wins, so earlier dialects take precedence over later ones.
            foreach (var environmentDialect in request.GetDialect(KeyDialect.Environment))
            {
                // Comparing with true makes a null Source count as a miss instead of throwing.
                if (Source?.TryGetValue(environmentDialect.Key, out var value) == true)
                {
                    return Handled(value, environmentDialect, FriendlyName);
                }
            }

            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                if (effectiveConfig.EnvironmentConfigValues.ContainsKey(key))
                {
                    // Should never happen. Each of these keys should be distinct.
                    Logger.Trace(() => $"Not adding '{key}' to 'EnvironmentConfigValues' because it already exists.");
                    continue;
                }

                // Uses the same first-match rule as HandleRequest, but here the dialects come from
                // translating the canonical key rather than from a request.
                foreach (var environmentDialect in _translationBuilder.Build(key).TranslatedDialects)
                {
                    // A null Source and an absent key both fail this test, so the dialect is
                    // skipped either way.
                    if (Source?.TryGetValue(environmentDialect.Key, out var value) != true)
                    {
                        continue;
                    }

                    var effectiveConfigValue = new EffectiveConfigValue
                    {
                        CanonicalName = key,
                        Name = environmentDialect.Key,
                        Value = value,
                        Source = EffectiveConfigSource.EnvironmentVariable
                    };

                    // Environment Config Values are everything we got from the environment variables
                    Logger.Debug(() => $"Adding '{key}'='{effectiveConfigValue.Value}' to 'EnvironmentConfigValues'.");
                    // Dictionary.Add throws on a duplicate key; the ContainsKey check at the top
                    // of the loop and the break below keep one entry per key.
                    effectiveConfig.EnvironmentConfigValues.Add(key, effectiveConfigValue);

                    // Effective Config Values are the effective values after all providers.
                    // Let's add if it wasn't already added by an earlier provider.
                    if (!effectiveConfig.EffectiveConfigValues.ContainsKey(key))
                    {
                        Logger.Debug(() => $"Adding '{key}'='{effectiveConfigValue.Value}' to 'EnvironmentConfigValues'.");
                        effectiveConfig.EffectiveConfigValues.Add(key, effectiveConfigValue);
                    }
                    else
                    {
                        Logger.Trace(() => $"Not adding '{key}' to 'EnvironmentConfigValues' because it already exists.");
                    }

                    // Stops at the first matching dialect, so when two spellings of one key are
                    // both set, only the one yielded first is recorded.
                    break;
                }
            }
        }
    }
}
