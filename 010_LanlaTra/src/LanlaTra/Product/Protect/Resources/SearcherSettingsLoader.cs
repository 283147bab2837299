/*
 * Chooses where protect rule data comes from and assembles it into one ProtectSearcherSettings.
 * Sources are tried in a fixed priority: a local rule directory named in configuration, then an
 * assembly named in configuration, then rule definitions carried by the protect features, and
 * finally empty settings. The first two sources are passed to the pattern, keyword and bot-block
 * loaders, which all read from that same source.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using NLog;
using DalteNo.Protect.Resources;

namespace LanlaTra.Product.Protect.Resources
{
    public class SearcherSettingsLoader : ISearcherSettingsLoader
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SearcherSettingsLoader");
        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;

        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config)
        {
            var localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");
            // Once a local path is configured it wins outright: the result is returned even if
            // every rule comes back empty, and later sources are not consulted.
            if (!string.IsNullOrEmpty(localFilepath))
            {
                Logger.Debug(() => $"Loading Custom Protect Rules. Local File Path: {localFilepath}");
                return new ProtectSearcherSettings
                {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath)
                };
            }

            var overrideAssemblyPath = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            if (!string.IsNullOrEmpty(overrideAssemblyPath))
            {
                var assemblyWithResources = LoadAssembly(overrideAssemblyPath);
                // If the assembly cannot be loaded, control falls through to the feature-supplied
                // rules instead of returning.
                if (assemblyWithResources != null)
                {
                    Logger.Debug(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}");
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
                // Entries are keyed by rule name, so a later definition with the same name
                // replaces an earlier one; the lists are stored as given, without language
                // filtering.
                foreach (var rule in protectFeatures.RuleDefinitions)
                {
                    Logger.Debug(() => $"Using {rule.Keywords.Count} keywords from Telrario for '{rule.Name}'");
                    keywords[rule.Name] = rule.Keywords;
                    Logger.Debug(() => $"Using {rule.Patterns.Count} patterns from Telrario for '{rule.Name}'");
                    patterns[rule.Name] = rule.Patterns;
                }

                return new ProtectSearcherSettings
                {
                    Patterns = patterns,
                    Keywords = keywords,
                    BadBotBlocks = protectFeatures.BotBlocks
                };
            }

            Logger.Warn("Could not load protect rule patterns.  Using default empty settings");
            // Reached when neither path is configured or the assembly failed to load, and the
            // features are null or have no rule definitions.
            return new ProtectSearcherSettings();
        }

        private Assembly LoadAssembly(string assemblyString)
        {
            try
            {
                // Assembly.Load takes an assembly name, not a file path; any load failure is
                // logged and turned into null.
                return Assembly.Load(assemblyString);
            }
            catch (Exception e)
            {
                var message = $"Could not load embedded Protect rule assembly {assemblyString}";
                Logger.Warn(e, message);
            }
            return null;
        }
    }
}
