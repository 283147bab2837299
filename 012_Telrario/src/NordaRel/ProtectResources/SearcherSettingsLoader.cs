/*
 * Assembles the Protect searcher settings. It seeds per-rule keyword and pattern dictionaries from
 * the TeamServer rule definitions and, if configuration names one, loads an assembly to hold
 * embedded overrides. It then runs the pattern, keyword and bot-block loaders, which share one
 * IResourceLoader and one language. Without an assembly, overrides are read from files; with one,
 * they are read from its manifest resources.
 */
using System;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.CommonConfig;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Utilities;

namespace NordaRel.ProtectResources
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

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures tsProtectFeaturesSettings, IConfig config)
        {
            var result = new ProtectSearcherSettings();
            var keywords = new Dictionary<string, List<KeywordSearcher>>();
            var patterns = new Dictionary<string, List<PatternSearcher>>();

            // Create initial search lists from TS data
            if (tsProtectFeaturesSettings?.RuleDefinitions != null)
            {
                // A later rule with the same Name replaces an earlier one, and null Keywords or
                // Patterns lists are stored as they are.
                foreach (var keyword in tsProtectFeaturesSettings.RuleDefinitions)
                {
                    keywords[keyword.Name] = keyword.Keywords;
                    patterns[keyword.Name] = keyword.Patterns;
                }
            }

            Assembly assembly = LoadAssembly(config);
            Logging.LogVerbose($"Loading Pattern Searchers. EmbeddedAssembly: {assembly}");
            // Add any local overrides
            result.Patterns = _patternLoader.Load(patterns, config, assembly);
            result.Keywords = _keywordLoader.Load(keywords, config, assembly);
            // Bot blocks sent by TeamServer, when present, are used as is, and the override is
            // parsed only when none were sent.
            result.BadBotBlocks = _botBlockLoader.Load(tsProtectFeaturesSettings?.BotBlocks, config, assembly);
            return result;
        }

        private Assembly LoadAssembly(IConfig config)
        {
            var assembly = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");

            // An unset name gives null, which makes the loaders read overrides from the file
            // system.
            if (string.IsNullOrEmpty(assembly))
            {
                return null;
            }
            try
            {
                return Assembly.Load(assembly);
            }
            catch (Exception e)
            {
                // A failed load is logged and also gives null, so overrides fall back to the file
                // system.
                Logging.LogWarning($"Could not load embedded Protect rule assembly {assembly}: {e}");
            }
            return null;
        }
    }
}
