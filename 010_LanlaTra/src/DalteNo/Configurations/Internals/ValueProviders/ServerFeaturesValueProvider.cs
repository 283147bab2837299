/*
 * Serves configuration values from a server-features source and records them in the
 * effective-config report under TeamServerConfigValues, tagged as coming from TelrarioUi. Lookups
 * return the first Common-dialect key the source holds. Population translates each canonical key
 * and keeps the first dialect found. It adds that value to TeamServerConfigValues and, when the
 * key is not already claimed, to EffectiveConfigValues. TeamServerValueProvider writes the same
 * collection with the same source tag, so whichever of the two populates a key first fills that
 * entry.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using JetBrains.Annotations;
using NLog;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    [UsedImplicitly]
    public class ServerFeaturesValueProvider : ValueProvider
    {
        private readonly ITranslationBuilder _translationBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServerFeaturesValueProvider));

        public override int Order => 51;
        public override string FriendlyName => "telrario-ui-server-settings";

        public ServerFeaturesValueProvider(IServerFeaturesValueSource source, ITranslationBuilder translationBuilder) : base(source)
        {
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

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, System.Collections.Generic.IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                // A key already in TeamServerConfigValues is skipped altogether, so this provider
                // then adds nothing for it to EffectiveConfigValues either, even if that
                // collection lacks the key.
                if (effectiveConfig.TeamServerConfigValues.ContainsKey(key))
                {
                    Logger.Trace(() => $"Not adding '{key}' to 'TeamServerConfigValues' because it already exists.");
                    continue;
                }
                foreach (var dialect in _translationBuilder.Build(key).TranslatedDialects)
                {
                    // A null Source turns the call into null and then false, so no dialect matches
                    // and the key is left out of both collections.
                    if (Source?.TryGetValue(dialect.Key, out string result) ?? false)
                    {
                        var effectiveConfigValue = new EffectiveConfigValue
                        {
                            CanonicalName = key,
                            Name = dialect.Key,
                            Value = result,
                            Source = EffectiveConfigSource.TelrarioUi
                        };
                        Logger.Debug(() => $"Adding '{key}'='{result}' to 'TeamServerConfigValues'.");
                        effectiveConfig.TeamServerConfigValues.Add(key, effectiveConfigValue);
                        // The TeamServerConfigValues entry is written first and kept regardless,
                        // so it can differ from the effective value when another provider already
                        // set the key.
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
        }
    }
}
