/*
 * Serves configuration values from a team-server source and records them in the effective-config
 * report, mirroring ServerFeaturesValueProvider but with its own order and friendly name. Lookups
 * return the first Common-dialect key that the source holds and trace the value found. Population
 * translates each canonical key into dialect names and stores the first match in
 * TeamServerConfigValues. It then adds that value to EffectiveConfigValues only when no earlier
 * entry exists. Both providers fill TeamServerConfigValues with the same TelrarioUi tag, so a key
 * written by one is skipped by the other.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using JetBrains.Annotations;
using NLog;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    [UsedImplicitly]
    public class TeamServerValueProvider : ValueProvider
    {
        private readonly ITeamServerValueSource _source;
        private readonly ITranslationBuilder _translationBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TeamServerValueProvider));

        public override int Order => 50;
        public override string FriendlyName => "telrario-ui-app-settings";

        public TeamServerValueProvider(ITeamServerValueSource source, ITranslationBuilder translationBuilder) : base(source)
        {
            _source = source;
            _translationBuilder = translationBuilder;
        }

        public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
        {
            foreach (var dialect in request.GetDialect(KeyDialect.Common))
            {
                var appCreationValue = string.Empty;
                // Source may be null, so comparing with true treats a missing source like a failed
                // lookup; the string.Empty start value is overwritten by the out argument whenever
                // TryGetValue actually runs.
                if (Source?.TryGetValue(dialect.Key, out appCreationValue) ==  true)
                {
                    // The lambda defers building the message, so it is only formatted when trace
                    // logging is enabled for this logger.
                    Logger.Trace(() => $"TeamServerValueProvider.HandleRequest - appCreationValue: {appCreationValue}");
                    return Handled(appCreationValue, dialect, FriendlyName);
                }
            }
            return NotFound();
        }

        public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, System.Collections.Generic.IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                // Skipping keys already in TeamServerConfigValues also skips adding them to
                // EffectiveConfigValues here, even if that collection lacks them.
                if (effectiveConfig.TeamServerConfigValues.ContainsKey(key))
                {
                    Logger.Trace(() => $"Not adding '{key}' to 'TeamServerConfigValues' because it already exists.");
                    continue;
                }
                // Translated dialects are tried in order and the loop breaks on the first one the
                // source holds, so each key yields at most one entry.
                foreach (var dialect in _translationBuilder.Build(key).TranslatedDialects)
                {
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
