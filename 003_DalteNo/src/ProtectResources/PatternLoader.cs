/*
 * Builds a map from each of five protect rule IDs to the pattern searchers that apply to the
 * configured language. Patterns come either from a local directory, read as base path, rule ID,
 * then patterns.json, or from an assembly, where a per-rule configuration key names what to load.
 * Each rule ID is given an entry. Missing configuration, missing content, or JSON that fails to
 * deserialize is logged and yields an empty list. Every list is then filtered by language before
 * it is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;

namespace DalteNo.ProtectResources
{
    public class PatternLoader
    {
        private readonly IResourceLoader _resourceLoader;
        private readonly string _language;
        /// <summary>
        /// This shared fallback is returned on every failure. It never reaches the result map
        /// directly, because filtering copies it into a new list.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        public Dictionary<string, List<PatternSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            var rulePatternSearchers = new Dictionary<string, List<PatternSearcher>>();
            // Example: with localFilepath "rules", this passes rules/sql-injection/patterns.json
            // to the resource loader with no assembly.
            SetPatternsForRule("sql-injection", rulePatternSearchers, GetPatternsFromPath(localFilepath, "sql-injection"));
            SetPatternsForRule("cmd-injection", rulePatternSearchers, GetPatternsFromPath(localFilepath, "cmd-injection"));
            SetPatternsForRule("reflected-xss", rulePatternSearchers, GetPatternsFromPath(localFilepath, "reflected-xss"));
            SetPatternsForRule("path-traversal", rulePatternSearchers, GetPatternsFromPath(localFilepath, "path-traversal"));
            SetPatternsForRule("unsafe-file-upload", rulePatternSearchers, GetPatternsFromPath(localFilepath, "unsafe-file-upload"));
            return rulePatternSearchers;
        }

        public Dictionary<string, List<PatternSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var rulePatternSearchers = new Dictionary<string, List<PatternSearcher>>();
            // Each rule has its own configuration key, and the key's value is passed to the
            // resource loader together with assemblyWithResources.
            SetPatternsForRule("sql-injection", rulePatternSearchers, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride"));
            SetPatternsForRule("cmd-injection", rulePatternSearchers, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride"));
            SetPatternsForRule("reflected-xss", rulePatternSearchers, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride"));
            SetPatternsForRule("path-traversal", rulePatternSearchers, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride"));
            SetPatternsForRule("unsafe-file-upload", rulePatternSearchers, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride"));
            return rulePatternSearchers;
        }

        private void SetPatternsForRule(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, List<PatternSearcher> rulePatterns)
        {
            rulePatterns = FilterPatternsForLanguage(rulePatterns);
            // This is an indexer assignment, so a repeated rule ID would replace the earlier entry
            // rather than throw.
            patterns[ruleId] = rulePatterns;
            Logging.LogDebug(new NLog.LogMessageGenerator(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'."));
        }

        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId)
        {
            var path = Path.Combine(basePath, ruleId, "patterns.json");
            // With LocalResourceLoader, a null assembly selects the file search route instead of
            // an embedded resource.
            var rulePatternsContent = _resourceLoader.Load(path, null);
            if (string.IsNullOrEmpty(rulePatternsContent))
            {
                Logging.LogWarning(new NLog.LogMessageGenerator(() => "No rules data loaded for " + path));
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(rulePatternsContent);
            }
            catch (Exception e)
            {
                Logging.LogWarning(new NLog.LogMessageGenerator(() => $"Could not read local pattern content for {ruleId} from {path}. Error: {e}"));
            }

            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config,Assembly embeddedAssembly, string overrideProperty)
        {
            // A missing or empty key is not an error: the rule just gets no patterns, and a
            // warning is logged.
            var overridePatternLocation = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(overridePatternLocation))
            {
                Logging.LogWarning(new NLog.LogMessageGenerator(() => $"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}"));
                return _emptyList;
            }

            var rulePatternsContent = _resourceLoader.Load(overridePatternLocation, embeddedAssembly);
            if (string.IsNullOrEmpty(rulePatternsContent))
            {
                Logging.LogWarning(new NLog.LogMessageGenerator(() => $"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}"));
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(rulePatternsContent);
            }
            catch (Exception e)
            {
                Logging.LogWarning(new NLog.LogMessageGenerator(() => $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}. Error: {e}"));
            }

            return _emptyList;
        }

        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // Keeps patterns with no Languages, which apply to every language, and those whose
            // Languages contain _language; all others are dropped. ToList gives a new list on each
            // call.
            var filteredPatterns = localPatterns.Where(p => (p.Languages == null) || p.Languages.Contains(_language)).ToList();
            return filteredPatterns;
        }
    }
}
