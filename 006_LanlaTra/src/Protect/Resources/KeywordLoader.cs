/*
 * Builds a map from five fixed rule ids (sql-injection, cmd-injection, reflected-xss,
 * path-traversal, unsafe-file-upload) to keyword searcher lists. The lists come either from
 * <base>/<rule id>/keywords.json files or from embedded resources whose paths are read from one
 * configuration key per rule. Each list is filtered down to the entries that have no language list
 * or that list the runtime language given at construction, then stored under its rule id, so a
 * returned map holds all five keys, possibly with empty lists. Read and parse failures log a
 * warning and fall back to a shared empty list for that rule only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Resources
{
    public class KeywordLoader
    {
        /// <summary>
        /// This list is returned on every failure, but FilterKeywordsForLanguage copies it with
        /// ToList, so the shared instance itself never ends up in a result map.
        /// </summary>
        private static readonly List<KeywordSearcher> _emptyList = new List<KeywordSearcher>();
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Matched against the entries of each searcher's Languages collection in
        /// FilterKeywordsForLanguage.
        /// </summary>
        private readonly string _language;

        /// <summary>
        /// The main public constructor
        /// </summary>
        /// <param name="language">the runtime language</param>
        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// Loads keywords from the local file path
        /// </summary>
        /// <param name="localFilepath">base file path that will be combined with rule ID and keywords.json filename</param>
        /// <returns></returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            // The rule ids serve both as the map keys and as the subdirectory names under the base
            // path.
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            SetKeywordsForRule("sql-injection", patterns, GetKeywordsFromPath(localFilepath, "sql-injection"));
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromPath(localFilepath, "cmd-injection"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromPath(localFilepath, "reflected-xss"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromPath(localFilepath, "path-traversal"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromPath(localFilepath, "unsafe-file-upload"));

            return patterns;
        }

        /// <summary>
        /// Loads keywords from embedded assembly resources
        /// </summary>
        /// <param name="config"></param>
        /// <param name="assemblyWithResources"></param>
        /// <returns></returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            var rulePatterns = GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");
            SetKeywordsForRule("sql-injection", patterns, rulePatterns);
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride"));
            return patterns;
        }


        /// <summary>
        /// Assigning through the indexer means a repeated rule id replaces the earlier list instead
        /// of throwing, as Add would.
        /// </summary>
        private void SetKeywordsForRule(string ruleId, Dictionary<string, List<KeywordSearcher>> patterns, List<KeywordSearcher> rulePatterns)
        {
            rulePatterns = FilterKeywordsForLanguage(rulePatterns);
            patterns[ruleId] = rulePatterns;
            Logging.GlobalLogger.Debug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        private List<KeywordSearcher> GetKeywordsFromPath(string basePath, string ruleId)
        {
            // For example, a base of rules and a rule id of cmd-injection give
            // rules/cmd-injection/keywords.json.
            var filePath = Path.Combine(basePath, ruleId, "keywords.json");
            var localContent = _resourceLoader.Load(filePath, null);

            if (string.IsNullOrEmpty(localContent))
            {
                Logging.GlobalLogger.Warn("No keywords data loaded for " + filePath);
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(localContent);
            }
            catch (Exception e)
            {
                var message = "Could not read local keyword content for " + ruleId + " from " + filePath + ".";
                Logging.GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }

        private List<KeywordSearcher> GetKeywordsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            // Each rule has its own configuration key, so an unset key empties only that rule's
            // keywords and the rest of the load goes on.
            var resourcePath = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.GlobalLogger.Warn($"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            var localContent = _resourceLoader.Load(resourcePath, embeddedAssembly);
            if(string.IsNullOrEmpty(localContent))
            { 
                Logging.GlobalLogger.Warn($"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(localContent);
            }
            catch (Exception e)
            {
                var message = "Could not read content for override: " + overrideProperty + ".";
                Logging.GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }

        private List<KeywordSearcher> FilterKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // A searcher with null Languages applies to every runtime language, and any other
            // searcher is kept only if its list contains _language; with a language of X, an entry
            // listing only Y is dropped while an entry with no list is kept.
            return localKeywords.Where(p => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
