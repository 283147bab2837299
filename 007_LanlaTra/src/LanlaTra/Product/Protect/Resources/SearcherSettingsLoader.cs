/*
 * Chooses where Protect searcher settings come from, in a fixed order: a configured local rules
 * directory, then a configured embedded-resource assembly, then rule definitions in the supplied
 * ProtectFeatures, and finally empty settings. The first two sources hand the same directory or
 * assembly to the pattern, keyword and bot-block loaders. The third source copies keywords and
 * patterns per rule name. An assembly that fails to load makes the method fall through to the next
 * source instead of failing.
 */
namespace LanlaTra.Product.Protect.Resources {
    using System;
    using System.Reflection;
    using DalteNo;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Protect;
    using NLog;

    public class SearcherSettingsLoader : ISearcherSettingsLoader {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SearcherSettingsLoader");

        private readonly PatternLoader _patternLoader;
        private readonly KeywordLoader _keywordLoader;
        private readonly BotBlockLoader _botBlockLoader;
        
        public ProtectSearcherSettings GetPatternSearcherSettings(ProtectFeatures protectFeatures, IConfiguration config) {
            var localFilepath = config.GetStringValue("agent.dotnet.secret.protect_rules_localfilepath");
            // A non-empty local path wins even if an embedded assembly is also configured; files
            // missing under it show up as empty pattern lists rather than errors.
            if (!string.IsNullOrEmpty(localFilepath)) {
                Logger.Debug(() => "Loading Custom Protect Rules. Local File Path: " + localFilepath);
                return new ProtectSearcherSettings {
                    Patterns = _patternLoader.LoadFromLocalFilePath(localFilepath),
                    Keywords = _keywordLoader.LoadFromLocalFilePath(localFilepath),
                    BadBotBlocks = _botBlockLoader.LoadFromLocalFilePath(localFilepath)
                };
            }
            var embeddedAssembly = config.GetStringValue("agent.dotnet.secret.protect_rules_embeddedassembly");
            if (!string.IsNullOrEmpty(embeddedAssembly)) {
                var assemblyWithResources = LoadAssembly(embeddedAssembly);
                // Null here means Assembly.Load threw, so control drops to the ProtectFeatures
                // branch instead of returning.
                if (assemblyWithResources != null) {
                    Logger.Debug(() => $"Loading Custom Protect Rules. Embedded Assembly: {assemblyWithResources}");
                    return new ProtectSearcherSettings {
                        Patterns = _patternLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        Keywords = _keywordLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources),
                        BadBotBlocks = _botBlockLoader.LoadFromEmbeddedAssembly(config, assemblyWithResources)
                    };
                }
            }
            if (protectFeatures?.RuleDefinitions != null) {
                var keywords = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<KeywordSearcher>>();
                var patterns = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<PatternSearcher>>();
                // Entries are keyed by rule Name, so a repeated name overwrites the earlier entry
                // and the last definition wins.
                foreach (var rule in protectFeatures.RuleDefinitions) {
                    keywords[rule.Name] = rule.Keywords;
                    Logger.Debug(() => $"Using {rule.Keywords.Count} keywords from Telrario for '{rule.Name}'");
                    patterns[rule.Name] = rule.Patterns;
                    Logger.Debug(() => $"Using {rule.Patterns.Count} patterns from Telrario for '{rule.Name}'");
                }
                return new ProtectSearcherSettings {
                    Patterns = patterns,
                    Keywords = keywords,
                    BadBotBlocks = protectFeatures.BotBlocks
                };
            }
            // Reached when neither config key yields settings and protectFeatures or its
            // RuleDefinitions is null.
            Logger.Warn("Could not load protect rule patterns.  Using default empty settings");
            return new ProtectSearcherSettings();
        }

        /// <summary>
        /// Any load failure, such as an unknown assembly name, is logged and turned into null so
        /// the caller can fall back.
        /// </summary>
        private Assembly LoadAssembly(string assemblyString) {
            try {
                return Assembly.Load(assemblyString);
            } catch (Exception e) {
                var message = "Could not load embedded Protect rule assembly " + assemblyString;
                Logger.Warn(e, message);
            }
            return null;
        }
    }
}
