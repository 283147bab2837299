/*
 * Assembles the Protect searcher settings by merging server rule definitions with local overrides.
 * Server keywords and patterns are first copied into dictionaries keyed by rule name. An optional
 * embedded-resource assembly is then resolved once from configuration and handed to the pattern,
 * keyword and bot-block loaders in turn, any of which may replace server entries with local ones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;

namespace Telrario.TeamServer4.ProtectResources
{
    public class SearcherSettingsLoader
    {
        readonly PatternLoader _patternLoader;
        readonly KeywordLoader _keywordLoader;
        readonly BotBlockLoader _botBlockLoader;

        /// <summary>
        /// All three loaders share one resource loader, and the pattern and keyword loaders also
        /// share the language used to filter local entries.
        /// </summary>
        public SearcherSettingsLoader(IResourceLoader resourceLoader, string language)
        {
            _patternLoader = new PatternLoader(resourceLoader, language);
            _keywordLoader = new KeywordLoader(resourceLoader, language);
            _botBlockLoader = new BotBlockLoader(resourceLoader);
        }

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures tsProtectFeaturesSettings, IConfiguration config)
        {
            var protectSearcherSettings = new ProtectSearcherSettings();
            var keywords = new Dictionary<string, List<KeywordSearcher>>();
            var patterns = new Dictionary<string, List<PatternSearcher>>();

            // With no features or no rule definitions, the dictionaries stay empty, so only local
            // overrides can fill them.
            if (tsProtectFeaturesSettings?.RuleDefinitions != null)
            {
                foreach (var protectRuleDefinition in tsProtectFeaturesSettings.RuleDefinitions)
                {
                    // A repeated rule name overwrites the earlier definition, and null Keywords or
                    // Patterns are stored as null entries.
                    keywords[protectRuleDefinition.Name] = protectRuleDefinition.Keywords;
                    patterns[protectRuleDefinition.Name] = protectRuleDefinition.Patterns;
                }
            }

            var assemblyWithResources = GetAssemblyWithResources(config);
            Logging.LogVerbose(() => $"Loading Pattern Searchers. EmbeddedAssembly: {assemblyWithResources}");

            protectSearcherSettings.Patterns = _patternLoader.Load(patterns, config, assemblyWithResources);
            protectSearcherSettings.Keywords = _keywordLoader.Load(keywords, config, assemblyWithResources);
            // A null bot-block list from the server triggers a local load, while any non-null
            // list, even an empty one, is used unchanged.
            protectSearcherSettings.BadBotBlocks = _botBlockLoader.Load(tsProtectFeaturesSettings?.BotBlocks, config, assemblyWithResources);

            return protectSearcherSettings;
        }

        private Assembly GetAssemblyWithResources(IConfiguration config)
        {
            var assemblyWithResource = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            if (string.IsNullOrEmpty(assemblyWithResource))
            {
                return null;
            }

            try
            {
                // A load failure is logged and yields null, which the local resource loader treats
                // as a request to search file paths instead.
                return Assembly.Load(assemblyWithResource);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not load embedded Protect rule assembly {assemblyWithResource}: {e}");
            }

            return null;
        }
    }
}
