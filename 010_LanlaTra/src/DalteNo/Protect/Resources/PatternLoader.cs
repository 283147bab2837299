/*
 * Loads per-rule lists of PatternSearcher entries from JSON, either from files under a local
 * directory or from resources named by configuration, and keeps only the entries that apply to one
 * language. Both public loaders fill the same five rule ids. Each id goes through a fetch method
 * and then SetPatternsForRule, which filters by language and stores the result. Missing, empty or
 * undeserializable sources are logged as warnings and yield an empty list, so a returned
 * dictionary holds all five keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Protect.Resources
{
    public class PatternLoader
    {
        /// <summary>
        /// Shared empty result for failed loads. It never ends up in a returned dictionary, because
        /// SetPatternsForRule stores a filtered copy instead.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Compared against each pattern's Languages list during filtering.
        /// </summary>
        private readonly string _language;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        
        /// <summary>
        /// Reads &lt;localFilepath&gt;/&lt;rule id&gt;/patterns.json for each rule. Every call
        /// builds a fresh dictionary rather than updating an earlier one.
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
        /// Each rule's resource path comes from its own configuration key and is read from the
        /// given assembly. The dictionary keys match those of LoadFromLocalFilePath, so callers see
        /// the same ids from either source.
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
            // Filtering always yields a new list, and assigning by id overwrites any earlier entry
            // for that rule.
            rulePatterns = FilterPatternsForLanguage(rulePatterns);
            patterns[ruleId] = rulePatterns;
            Logging.LogDebug(() => $"Loaded {rulePatterns.Count} local patterns for \'{ruleId}\'.");
        }

        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId)
        {
            // For example, base path "rules" and id "sql-injection" give
            // rules/sql-injection/patterns.json, with the platform's separator.
            var path = System.IO.Path.Combine(basePath, ruleId, "patterns.json");
            // Passes null as the assembly, whereas the embedded path passes the assembly that
            // holds the resources.
            string content = _resourceLoader.Load(path, null);
            if (string.IsNullOrEmpty(content))
            {
                Logging.LogWarning(() => "No rules data loaded for " + path);
                return _emptyList;
            }

            // Only deserialization failures are caught here. An exception thrown by the resource
            // loader reaches the caller.
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read local pattern content for {ruleId} from {path}. Error: {ex}");
            }
            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            // An unset or empty key gives that rule no patterns; there is no fallback to another
            // source.
            string resourcePath = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.LogWarning(() => $"No resource path specified in \'{overrideProperty}\' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }
            string content = _resourceLoader.Load(resourcePath, embeddedAssembly);
            if (string.IsNullOrEmpty(content))
            {
                Logging.LogWarning(() => $"No data found in \'{overrideProperty}\' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }
            // Bad JSON is logged with the property name and assembly, then treated as no patterns.
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}. Error: {ex}");
            }
            return _emptyList;
        }

        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // A pattern with null Languages applies to every language. Otherwise it is kept only
            // if its list contains _language: with _language "a", a pattern listing only "b" is
            // dropped.
            return localPatterns.Where((PatternSearcher p) => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
