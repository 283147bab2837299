using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Serialization;
using DalteNo.Configurations;
using DalteNo.Protect.Resources;

namespace LanlaTra.Product.Protect.Resources
{
    /// <summary>
    /// A keyword loader that is specific to the runtime module dotnet.
    /// The class loads from an embedded assembly or does a load from
    /// local disk relative to config path param.
    /// </summary>
    public class KeywordLoader
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(KeywordLoader));
        /// <summary>
        /// Shared empty instance returned on failure; callers should not add to it since every
        /// failed rule would see the change.
        /// </summary>
        private static readonly List<KeywordSearcher> _emptyList = new List<KeywordSearcher>();
        private readonly IResourceLoader _resourceLoader;
        private readonly string _language;

        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// Load from the local file path.
        /// </summary>
        /// <param name="localFilepath">The path to keywords on disk.</param>
        /// <returns>A dictionary, possibly empty.</returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            // Every one of the five rule ids is always present in the result, mapped to an empty
            // list when its file is missing or unreadable.
            var keywordsForRules = new Dictionary<string, List<KeywordSearcher>>();

            // SQL-Injection: keywords.json
            var keywordsJsonForId = GetKeywordsFromPath(localFilepath, "sql-injection");
            SetKeywordsForRule("sql-injection", keywordsForRules, keywordsJsonForId);

            // Cmd-Injection: keywords.json
            var cmdKeywords = GetKeywordsFromPath(localFilepath, "cmd-injection");
            SetKeywordsForRule("cmd-injection", keywordsForRules, cmdKeywords);

            // Reflected XSS: keywords.json
            var xssKeywords = GetKeywordsFromPath(localFilepath, "reflected-xss");
            SetKeywordsForRule("reflected-xss", keywordsForRules, xssKeywords);

            // Path-Traversal: keywords.json
            var pathKeywords = GetKeywordsFromPath(localFilepath, "path-traversal");
            SetKeywordsForRule("path-traversal", keywordsForRules, pathKeywords);

            // UnsafeFileUpload: keywords.json
            var uploadKeywords = GetKeywordsFromPath(localFilepath, "unsafe-file-upload");
            SetKeywordsForRule("unsafe-file-upload", keywordsForRules, uploadKeywords);
            return keywordsForRules;
        }

        /// <summary>
        /// Loads the keywords from an embedded assembly.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="assemblyWithResources">The embedded assembly.</param>
        /// <returns>A dictionary, possibly empty.</returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromEmbeddedAssembly
            (IConfiguration config, Assembly assemblyWithResources)
        {
            // Each rule has its own override key; a missing key only empties that rule and the
            // others still load.
            var keywordsForRules = new Dictionary<string, List<KeywordSearcher>>();
            var keywords = GetKeywordsFromAssembly(
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");
            SetKeywordsForRule("sql-injection", keywordsForRules, keywords);

            var cmdKeywords = GetKeywordsFromAssembly(
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_cmdinjection_keywordsoverride");
            SetKeywordsForRule("cmd-injection", keywordsForRules, cmdKeywords);

            var xssKeywords = GetKeywordsFromAssembly(
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_xss_keywordsoverride");
            SetKeywordsForRule("reflected-xss", keywordsForRules, xssKeywords);

            var pathKeywords = GetKeywordsFromAssembly(
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_pathtraversal_keywordsoverride");
            SetKeywordsForRule("path-traversal", keywordsForRules, pathKeywords);

            var uploadKeywords = GetKeywordsFromAssembly(
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride");
            SetKeywordsForRule("unsafe-file-upload", keywordsForRules, uploadKeywords);
            return keywordsForRules;
        }

        /// <summary>
        /// Sets the keywords for a specific rule.
        /// </summary>
        /// <param name="ruleId">The rule identifier.</param>
        /// <param name="patterns">The patterns.</param>
        /// <param name="rulePatterns">The rule patterns.</param>
        private void SetKeywordsForRule(
            string ruleId,
            Dictionary<string, List<KeywordSearcher>> patterns,
            List<KeywordSearcher> rulePatterns)
        {
            // Filtering builds a new list, so the shared empty list and the deserialized lists are
            // never stored directly.
            rulePatterns = FilterKeywordsForLanguage(rulePatterns);
            // The indexer overwrites, so setting the same rule id twice keeps only the last list.
            patterns[ruleId] = rulePatterns;
            // The lambda overload builds this message only when debug logging is on.
            Logger.Debug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        /// <summary>
        /// Gets the local keywords from a file path to the rule.
        /// </summary>
        /// <param name="basePath">The base path.</param>
        /// <param name="ruleId">The rule identifier.</param>
        /// <returns>The found local keywords or no keywords.</returns>
        private List<KeywordSearcher> GetKeywordsFromPath(string basePath, string ruleId)
        {
            // Looks like: {basePath}/{ruleId}/keywords.json
            var filepath = System.IO.Path.Combine(basePath, ruleId, "keywords.json");
            var content = _resourceLoader.Load(filepath, null);
            if (string.IsNullOrEmpty(content))
            {
                Logger.Warn("No keywords data loaded for " + filepath);
                return _emptyList;
            }

            try
            {
                var result = JsonUtil.DeserializeObject<List<KeywordSearcher>>(content);
                // Unlike BotBlockLoader, a JSON "null" is returned as null here, and the Where in
                // FilterKeywordsForLanguage would throw on it.
                return result;
            }
            catch (Exception e)
            {
                // A bad keywords file is logged and treated as empty, so one rule failing does not
                // stop the others from loading.
                var msg = "Could not read local keyword content for " + ruleId + " from " + filepath + ".";
                Logger.Warn(e, msg);
            }

            return _emptyList;
        }

        /// <summary>
        /// Gets the keywords from an embedded assembly with the given override property.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="embeddedAssembly">The embedded assembly.</param>
        /// <param name="overrideProperty">The override property.</param>
        /// <returns>A list of keywords, possibly empty.</returns>
        private List<KeywordSearcher> GetKeywordsFromAssembly(
            IConfiguration config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            var resourcePath = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logger.Warn(
                    $"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            var content = _resourceLoader.Load(resourcePath, embeddedAssembly);
            if (string.IsNullOrEmpty(content))
            {
                Logger.Warn($"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try
            {
                var keywords = JsonUtil.DeserializeObject<List<KeywordSearcher>>(content);
                // May return null for JSON "null", as in GetKeywordsFromPath.
                return keywords;
            }
            catch (Exception e)
            {
                var msg = "Could not read content for override: " + overrideProperty + ".";
                Logger.Warn(e, msg);
            }

            return _emptyList;
        }

        /// <summary>
        /// Filters the passed in keywords by loader language.
        /// </summary>
        /// <param name="localKeywords">The local keywords.</param>
        /// <returns>A native searcher, possibly empty.</returns>
        private List<KeywordSearcher> FilterKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // A keyword with no Languages list applies to every language; otherwise it is kept
            // only if it lists this loader's language.
            return localKeywords.Where((p) => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
