/*
 * Assembles the searcher settings for protection rules. It first seeds per-rule keyword and
 * pattern dictionaries from the rule definitions in the features message, then loads an assembly
 * named in config if one is set. The pattern, keyword and bot-block loaders then apply their
 * overrides, and all three share one resource loader and language. A null assembly makes the
 * overrides resolve as file paths rather than embedded resources.
 */
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Reflection;


namespace Telrario.TeamServer4.ProtectResources
{
    public class SearcherSettingsLoader
    {
        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;

        public SearcherSettingsLoader(IResourceLoader resourceLoader, string language)
        {
            _patternLoader = new PatternLoader(resourceLoader, language);
            _keywordLoader = new KeywordLoader(resourceLoader, language);
            _botBlockLoader = new BotBlockLoader(resourceLoader);
        }

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures tsProtectFeaturesSettings,IConfig config)
        {
            ProtectSearcherSettings protectSearcherSettings = new ProtectSearcherSettings();
            Dictionary<string, List<KeywordSearcher>> keywords = new Dictionary<string, List<KeywordSearcher>>();
            Dictionary<string, List<PatternSearcher>> patterns = new Dictionary<string, List<PatternSearcher>>();

            // Null features or rule definitions leave both dictionaries empty, so only overrides
            // can fill them; for a repeated rule name the later definition wins.
            if (tsProtectFeaturesSettings?.RuleDefinitions != null)
            {
                foreach (var rule in tsProtectFeaturesSettings.RuleDefinitions)
                {
                    keywords[rule.Name] = rule.Keywords;
                    patterns[rule.Name] = rule.Patterns;
                }
            }

            // Loaded once and passed to all three loaders so they resolve their overrides the same
            // way.
            var embeddedAssembly = LoadAssembly(config);

            Logging.LogVerbose($"Loading Pattern Searchers. EmbeddedAssembly: {embeddedAssembly}");

            protectSearcherSettings.Patterns = _patternLoader.Load(patterns, config, embeddedAssembly);
            protectSearcherSettings.Keywords = _keywordLoader.Load(keywords, config, embeddedAssembly);
            // Bot blocks from the features message are used when present; a null list, including
            // when the features object is null, falls back to the override text.
            protectSearcherSettings.BadBotBlocks = _botBlockLoader.Load(tsProtectFeaturesSettings?.BotBlocks, config, embeddedAssembly);

            return protectSearcherSettings;
        }

        private Assembly LoadAssembly(IConfig config)
        {
            // The value is passed to Assembly.Load, which takes an assembly name rather than a
            // file path.
            var dllLocation = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            if (String.IsNullOrEmpty(dllLocation))
            {
                return null;
            }

            try
            {
                return Assembly.Load(dllLocation);
            }
            catch (Exception ex)
            {
                // A load failure is logged and the method returns null, so the overrides fall back
                // to file lookup.
                Logging.LogWarning($"Could not load embedded Protect rule assembly {dllLocation}: {ex}");
            }

            return null;
        }
    }
}
