/*
 * Chooses where Protect searcher settings come from and builds them. A local directory named in
 * configuration wins, then an assembly named in configuration, then the rule definitions in the
 * given ProtectFeatures, and finally empty settings. The first two sources are read through the
 * pattern, keyword and bot-block loaders, while the third copies lists already in memory. A source
 * that is not configured, or an assembly that fails to load, passes control to the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Protect.Resources;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Protect.Resources
{
    public class SearcherSettingsLoader : ISearcherSettingsLoader
    {
        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;


        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config)
        {
            string localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");
            string assemblyString = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            // When a local path is set, the assembly setting is never consulted.
            if (!string.IsNullOrEmpty(localFilepath))
            {
                Logging.LogDebug(() => "Loading Custom Protect Rules. Local File Path: " + localFilepath);
                return new ProtectSearcherSettings
                {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath)
                };
            }
            if (!string.IsNullOrEmpty(assemblyString))
            {
                Assembly assemblyWithResources = LoadAssembly(assemblyString);
                // LoadAssembly returns null on failure, so control falls through to the rule
                // definitions instead of stopping.
                if (assemblyWithResources != null)
                {
                    Logging.LogDebug(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}");
                    return new ProtectSearcherSettings
                    {
                        Patterns = _patternLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        Keywords = _keywordLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        BadBotBlocks = _botBlockLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources)
                    };
                }
            }
            // A null ProtectFeatures or null RuleDefinitions skips this source.
            if (protectFeatures?.RuleDefinitions != null)
            {
                var keywords = new Dictionary<string, List<KeywordSearcher>>();
                var patterns = new Dictionary<string, List<PatternSearcher>>();
                foreach (ProtectRuleDefinition rule in protectFeatures.RuleDefinitions)
                {
                    // Lists are stored as received, with no language filtering. A repeated rule
                    // name keeps the last definition's lists.
                    keywords[rule.Name] = rule.Keywords;
                    Logging.LogDebug(() => $"Using {rule.Keywords.Count} keywords from Telrario for \'{rule.Name}\'");
                    patterns[rule.Name] = rule.Patterns;
                    Logging.LogDebug(() => $"Using {rule.Patterns.Count} patterns from Telrario for \'{rule.Name}\'");
                }
                // BotBlocks is passed through as given.
                return new ProtectSearcherSettings
                {
                    Patterns = patterns,
                    Keywords = keywords,
                    BadBotBlocks = protectFeatures.BotBlocks
                };
            }
            // Reached only when no source applies; the settings object keeps its default values.
            Logging.LogWarning(() => "Could not load protect rule patterns.  Using default empty settings");
            return new ProtectSearcherSettings();
        }

        /// <summary>
        /// Assembly.Load takes an assembly display name. Any exception, such as the assembly not
        /// being found, is logged and turned into null.
        /// </summary>
        private Assembly LoadAssembly(string assemblyString)
        {
            try
            {
                return Assembly.Load(assemblyString);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not load embedded Protect rule assembly {assemblyString}: {e}");
            }
            return null;
        }
    }
}
