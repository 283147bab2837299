/*
 * Chooses where protect rule settings come from and assembles patterns, keywords and bot blocks
 * into one ProtectSearcherSettings. The order is fixed: a configured local file path wins, then a
 * configured assembly if it loads, then rule definitions from the ProtectFeatures argument, and
 * finally empty settings. The pattern, keyword and bot block loaders share the same resource
 * loader, and the first two also receive the language.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.ProtectResources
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

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures tsProtectFeaturesSettings, IConfiguration config)
        {
            // Both keys are read up front, but the assembly key is used only when the local path
            // key is empty.
            var assemblyString = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            var localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");

            // Check for override source for patterns in local dir or specified in config
            if (!string.IsNullOrEmpty(localFilepath))
            {
                // Once a local path is set, this branch returns even if no files are found there,
                // so the later sources are never tried.
                Logging.LogDebug(new NLog.LogMessageGenerator(() => "Loading Custom Protect Rules. Local File Path: " + localFilepath));
                return new ProtectSearcherSettings()
                {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath)
                };
            }

            // Check to see if an embedded assembly is specified
            if (!string.IsNullOrEmpty(assemblyString))
            {
                var assemblyWithResources = LoadAssembly(assemblyString);
                // A failed load returns null, which lets control fall through to the
                // ProtectFeatures rule definitions instead of failing.
                if (assemblyWithResources != null)
                {
                    Logging.LogDebug(new NLog.LogMessageGenerator(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}"));
                    return new ProtectSearcherSettings()
                    {
                        Patterns = _patternLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        Keywords = _keywordLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        BadBotBlocks = _botBlockLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources)
                    };
                }
            }

            // No overrides injected, try using from TS
            if (tsProtectFeaturesSettings?.RuleDefinitions != null)
            {
                var ruleKeywordSearchers = new Dictionary<string, List<KeywordSearcher>>();
                var rulePatternSearchers = new Dictionary<string, List<PatternSearcher>>();

                foreach (var rule in tsProtectFeaturesSettings.RuleDefinitions)
                {
                    // Lists are stored as received rather than copied, and a later definition with
                    // the same Name replaces an earlier one.
                    ruleKeywordSearchers[rule.Name] = rule.Keywords;
                    Logging.LogDebug(new NLog.LogMessageGenerator(() => $"Using {rule.Keywords.Count} keywords from Telrario for '{rule.Name}'"));

                    rulePatternSearchers[rule.Name] = rule.Patterns;
                    Logging.LogDebug(new NLog.LogMessageGenerator(() => $"Using {rule.Patterns.Count} patterns from Telrario for '{rule.Name}'"));
                }

                // Unlike the local and assembly routes, these patterns are not filtered by
                // language here.
                return new ProtectSearcherSettings()
                {
                    Patterns = rulePatternSearchers,
                    Keywords = ruleKeywordSearchers,
                    BadBotBlocks = tsProtectFeaturesSettings.BotBlocks
                };
            }

            Logging.LogWarning(new NLog.LogMessageGenerator(() => "Could not load protect rule patterns.  Using default empty settings"));
            // Reached when neither override yields settings and tsProtectFeaturesSettings or its
            // RuleDefinitions is null.
            return new ProtectSearcherSettings();
        }

        private Assembly LoadAssembly(string assemblyString)
        {
            try
            {
                // Assembly.Load takes an assembly name rather than a file path, and any failure is
                // logged as a warning and mapped to null.
                return Assembly.Load(assemblyString);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not load embedded Protect rule assembly {assemblyString}: {e}", Array.Empty<object>());
            }
            return null;
        }
    }
}
