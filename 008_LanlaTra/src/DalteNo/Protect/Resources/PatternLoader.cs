/*
 * Builds a map from rule id to pattern searchers for five fixed rule ids, reading each rule's JSON
 * pattern list either from a per-rule file under a base directory or from an embedded resource
 * whose path comes from a per-rule configuration key. Both entry points pass every list through
 * SetPatternsForRule, which drops patterns meant for other languages before storing the list under
 * its rule id. Missing data or a deserialization error is logged as a warning and becomes an empty
 * list, so all five rule ids are present in either result. The language filter is fixed per
 * instance by the constructor.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalteNo.Protect.Resources
{
    public class PatternLoader
    {
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Compared against each pattern's Languages collection; patterns not listing it are
        /// discarded.
        /// </summary>
        private readonly string _language;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// Shared fallback for failed loads; because FilterPatternsForLanguage copies through
        /// ToList, this instance itself never ends up stored in a returned dictionary.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();

        /// <summary>
        /// Expects one sub-directory per rule id, each holding a patterns.json file.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromPath(localFilepath, "sql-injection"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromPath(localFilepath, "cmd-injection"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromPath(localFilepath, "reflected-xss"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromPath(localFilepath, "path-traversal"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromPath(localFilepath, "unsafe-file-upload"));

            return patterns;
        }

        /// <summary>
        /// Each rule reads its resource path from its own configuration key, so an unset key leaves
        /// only that rule empty.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride"));

            return patterns;
        }

        private void SetPatternsForRule(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, List<PatternSearcher> rulePatterns)
        {
            // Reassigns the parameter so the debug message below reports the count after
            // filtering, not the raw count.
            rulePatterns = FilterPatternsForLanguage(rulePatterns);
            // Indexer assignment, so a repeated rule id replaces the earlier list instead of
            // throwing.
            patterns[ruleId] = rulePatterns;
            Logging.LogDebug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId)
        {
            // For basePath "rules" and ruleId "sql-injection" this yields
            // "rules/sql-injection/patterns.json", using the platform's directory separator.
            var path = Path.Combine(basePath, ruleId, "patterns.json");
            // Passes null where GetPatternsFromAssembly passes the resource assembly.
            string data = _resourceLoader.Load(path, null);

            if (string.IsNullOrEmpty(data))
            {
                Logging.LogWarning(() => "No rules data loaded for " + path);
                return _emptyList;
            }

            // Malformed JSON is logged and treated like absent data rather than stopping the other
            // rules from loading.
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(data);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read local pattern content for {ruleId} from {path}. Error: {ex}");
            }
            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            // The configured value is the resource path inside the assembly; an unset or empty
            // value means this rule gets no patterns from the assembly.
            var resourcePath = config.GetStringValue(overrideProperty);

            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.LogWarning(() => $"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            var data = _resourceLoader.Load(resourcePath, embeddedAssembly);

            if (string.IsNullOrEmpty(data))
            {
                Logging.LogWarning(() => $"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(data);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}. Error: {ex}");
            }
            return _emptyList;
        }

        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // A null Languages means the pattern applies to every language; otherwise the
            // instance's language must be contained in it.
            return localPatterns.Where(p => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
