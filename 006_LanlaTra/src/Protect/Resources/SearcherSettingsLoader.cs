/*
 * Chooses one source for the protect rule patterns, keywords and bad-bot list, in a fixed order.
 * It tries a local directory from config, then an assembly named in config, then rule definitions
 * from the features object, and finally falls back to empty settings. The runtime decides which
 * language string the pattern and keyword loaders filter by.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;

namespace LanlaTra.Protect.Resources
{
    /// <summary>
    /// Loads the rule Patterns and Keywords from disk/assembly or by deserializing from the teamserver provided string.
    /// </summary>
    public class SearcherSettingsLoader : ISearcherSettingsLoader
    {
        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;

        public SearcherSettingsLoader(IResourceLoader resourceLoader, IRuntimeUtil runtimeUtil)
        {
            // NetFramework true gives ".NET", otherwise "dotnet-core"; PatternLoader keeps only
            // patterns whose language list is null or contains this value.
            string language = runtimeUtil.NetFramework ? ".NET" : "dotnet-core";
            _patternLoader = new PatternLoader(resourceLoader, language);
            _keywordLoader = new KeywordLoader(resourceLoader, language);
            _botBlockLoader = new BotBlockLoader(resourceLoader);
        }

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config)
        {
            string embeddedAssemblyStringName = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            var localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");

            // A local path wins even when an assembly name is also set; the assembly setting is
            // then ignored.
            if (!string.IsNullOrEmpty(localFilepath))
            {
                GlobalLogger.Debug(() => "Loading Custom Protect Rules. Local File Path: " + localFilepath);

                return new ProtectSearcherSettings
                {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath)
                };
            }

            if (!string.IsNullOrEmpty(embeddedAssemblyStringName))
            {
                var assemblyWithResources = LoadAssembly(embeddedAssemblyStringName);
                // If the assembly cannot be loaded, LoadAssembly returns null and control falls
                // through to the rule definitions below.
                if (assemblyWithResources != null)
                {
                    GlobalLogger.Debug(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}");

                    return new ProtectSearcherSettings
                    {
                        Patterns = _patternLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        Keywords = _keywordLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        BadBotBlocks = _botBlockLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources)
                    };
                }
            }

            if (protectFeatures?.RuleDefinitions != null)
            {
                var keywords = new Dictionary<string, List<KeywordSearcher>>();
                var patterns = new Dictionary<string, List<PatternSearcher>>();

                // Rules are keyed by name, so a later definition with the same name replaces an
                // earlier one. These lists are used as given, without the language filter that
                // PatternLoader applies.
                foreach (ProtectRuleDefinition rule in protectFeatures.RuleDefinitions)
                {
                    keywords[rule.Name] = rule.Keywords;
                    GlobalLogger.Debug(() => $"Using {rule.Keywords.Count} keywords from Telrario for '{rule.Name}'");

                    patterns[rule.Name] = rule.Patterns;
                    GlobalLogger.Debug(() => $"Using {rule.Patterns.Count} patterns from Telrario for '{rule.Name}'");
                }

                return new ProtectSearcherSettings
                {
                    Patterns = patterns,
                    Keywords = keywords,
                    BadBotBlocks = protectFeatures.BotBlocks
                };
            }
            else
            {
                // Reached when the features object or its rule definitions are null and neither
                // config source produced settings.
                GlobalLogger.Warn("Could not load protect rule patterns.  Using default empty settings");
                return new ProtectSearcherSettings();
            }
        }

        private Assembly LoadAssembly(string assemblyString)
        {
            try
            {
                // Load failures, such as a bad name or a missing file, are caught, logged and
                // turned into null.
                return Assembly.Load(assemblyString);
            }
            catch (Exception e)
            {
                string message = "Could not load embedded Protect rule assembly " + assemblyString;
                GlobalLogger.Warn(e, message);
            }
            return null;
        }
    }
}
