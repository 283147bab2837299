/*
 * Chooses one source for protect searcher settings, in priority order: a local rules directory
 * named in configuration, then an assembly named in configuration, then the rule definitions and
 * bot blocks carried in the ProtectFeatures argument, and finally empty settings. The first source
 * that applies is used alone, with no merging. For the first two sources the pattern, keyword and
 * bot-block loaders all read from that same location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Protect;
using DalteNo.TeamServerMessages.Protect;
using NLog;

namespace DalteNo.Protect.Resources
{
    public class SearcherSettingsLoader : ISearcherSettingsLoader
    {
        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config)
        {
            // Any non-empty path wins outright, even if nothing loads from it; the loaders then
            // return empty per-rule lists instead of falling back.
            var localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");
            if (!string.IsNullOrEmpty(localFilepath))
            {
                Logging.LogDebug(() => "Loading Custom Protect Rules. Local File Path: " + localFilepath);
                return new ProtectSearcherSettings()
                {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath),
                };
            }

            var assemblyString = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            if (!string.IsNullOrEmpty(assemblyString))
            {
                // A failed load returns null and control falls through to the feature-based source
                // below.
                var assemblyWithResources = LoadAssembly(assemblyString);
                if (assemblyWithResources != null)
                {
                    Logging.LogDebug(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}");
                    return new ProtectSearcherSettings()
                    {
                        Patterns = _patternLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        Keywords = _keywordLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        BadBotBlocks = _botBlockLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                    };
                }

            }

            // The null-conditional also covers a null protectFeatures argument.
            if (protectFeatures?.RuleDefinitions != null)
            {
                var keywords = new Dictionary<string, List<KeywordSearcher>>();
                var patterns = new Dictionary<string, List<PatternSearcher>>();

                foreach (var rule in protectFeatures.RuleDefinitions)
                {
                    // Lists are stored by reference, and a later definition with the same Name
                    // overwrites an earlier one.
                    keywords[rule.Name] = rule.Keywords;
                    Logging.LogDebug(() => $"Using {rule.Keywords.Count} keywords from Telrario for '{rule.Name}'");
                    patterns[rule.Name] = rule.Patterns;
                    Logging.LogDebug(() => $"Using {rule.Patterns.Count} patterns from Telrario for '{rule.Name}'");
                }

                return new ProtectSearcherSettings()
                {
                    Patterns = patterns,
                    Keywords = keywords,
                    BadBotBlocks = protectFeatures.BotBlocks,
                };
            }

            Logging.LogWarning(() => "Could not load protect rule patterns.  Using default empty settings");
            // Reached when no source applies; the settings keep their default property values.
            return new ProtectSearcherSettings();
        }

        private Assembly LoadAssembly(string assemblyString)
        {
            try
            {
                // Assembly.Load resolves an assembly name, not a file path.
                return Assembly.Load(assemblyString);
            }
            catch (Exception e)
            {
                // Any load failure is logged and swallowed so settings resolution can continue.
                Logging.LogWarning($"Could not load embedded Protect rule assembly {assemblyString}: {e}");
            }
            return null;
        }
    }
}
