/*
 * Builds a map from rule id to pattern searchers for five fixed rules, reading JSON either from a
 * directory tree or from resources in a given assembly. Each source method fetches text through
 * the resource loader and deserializes a list. When text is missing or unreadable, it falls back
 * to a shared empty list. SetPatternsForRule then keeps only patterns with no language list or one
 * containing the language given at construction, and stores the result. As a result, all five ids
 * are always present in the map, possibly with an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Resources
{
    /// <summary>
    /// Loads pattern JSON from local files or embedded assembly resources.
    /// </summary>
    public class PatternLoader
    {
        private readonly IResourceLoader _resourceLoader;
        private readonly string _language;

        /// <summary>
        /// Shared fallback result. It never ends up in the returned map, because the language
        /// filter always builds a new list from it.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// Returns a dictionary of Key: rule Id, Value: List of patterns.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            // Example: a base path of rules gives rules/sql-injection/patterns.json, and likewise
            // for each of the other ids.
            var patterns = new Dictionary<string, List<PatternSearcher>>();

            SetPatternsForRule("sql-injection", patterns, GetPatternsFromPath(localFilepath, "sql-injection"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromPath(localFilepath, "cmd-injection"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromPath(localFilepath, "reflected-xss"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromPath(localFilepath, "path-traversal"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromPath(localFilepath, "unsafe-file-upload"));

            return patterns;
        }

        /// <summary>
        /// Returns a dictionary of Key: rule Id, Value: List of patterns.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<PatternSearcher>>();

            // Here the config property names the resource inside the assembly rather than a
            // directory; an unset property leaves that rule empty.
            SetPatternsForRule("sql-injection", patterns,
                GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride"));

            SetPatternsForRule("cmd-injection", patterns,
                GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride"));

            SetPatternsForRule("reflected-xss", patterns,
                GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride"));

            SetPatternsForRule("path-traversal", patterns,
                GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride"));

            SetPatternsForRule("unsafe-file-upload", patterns,
                GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride"));

            return patterns;
        }

        private void SetPatternsForRule(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, List<PatternSearcher> rulePatterns)
        {
            rulePatterns = FilterPatternsForLanguage(rulePatterns);

            // Indexer assignment, so a later call for the same id replaces the earlier list
            // instead of throwing.
            patterns[ruleId] = rulePatterns;

            GlobalLogger.Debug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId)
        {
            string filepath = Path.Combine(basePath, ruleId, "patterns.json");
            // With LocalResourceLoader, a null assembly means a file lookup across its search
            // locations instead of an embedded resource read.
            string content = _resourceLoader.Load(filepath, null);
            if (string.IsNullOrEmpty(content))
            {
                GlobalLogger.Warn("No rules data loaded for " + filepath);
                return _emptyList;
            }

            try
            {
                // Malformed JSON lands in the catch below and yields the empty fallback, so one
                // bad file only empties its own rule.
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
            }
            catch (Exception e)
            {
                string message = "Could not read local pattern content for " + ruleId + " from " + filepath + ".";
                GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            string filepath = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(filepath))
            {
                // Unset property: the rule gets no patterns and loading goes on with the next
                // rule.
                GlobalLogger.Warn($"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            string content = _resourceLoader.Load(filepath, embeddedAssembly);
            if (string.IsNullOrEmpty(content))
            {
                GlobalLogger.Warn($"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
            }
            catch (Exception e)
            {
                string message = $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}.";
                GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }

        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // Patterns with a null language list apply to every runtime; otherwise the list must
            // contain the language given at construction, such as dotnet-core.
            return localPatterns.Where(p => p.Languages == null
                || p.Languages.Contains(_language))
                .ToList();
        }
    }
}
