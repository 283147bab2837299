/*
 * Builds a map from five protection rule ids to keyword searchers. Each rule's JSON comes either
 * from a per-rule folder under a local path or from an assembly resource named by a rule-specific
 * configuration key. Both entry points pass each loaded list through the same step, which keeps
 * only searchers meant for the language given at construction and stores the result under the rule
 * id. A rule whose data is missing, empty or unparseable logs a warning and still gets an entry,
 * holding an empty list.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalteNo.ProtectResources
{
	/// <summary>
	/// Loads keywords for a defined language from either:
	///
	/// * an embedded assembly's resource, or
	/// * a local file path.
	/// </summary>
    public class KeywordLoader
    {
        /// <summary>
        /// Shared fallback returned on failed loads; the language filter copies it with ToList, so
        /// this instance itself never ends up in the returned dictionary.
        /// </summary>
        private static readonly List<KeywordSearcher> _emptyList = new List<KeywordSearcher>();

        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Compared against each searcher's Languages collection; searchers that list only other
        /// languages are dropped.
        /// </summary>
        private readonly string _language;
        
        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        public Dictionary<String, List<KeywordSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            // Each call reads <localFilepath>/<ruleId>/keywords.json, so the folder names must
            // match these rule ids exactly.
            SetKeywordsForRule("sql-injection", patterns, GetKeywordsFromPath(localFilepath, "sql-injection"));
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromPath(localFilepath, "cmd-injection"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromPath(localFilepath, "reflected-xss"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromPath(localFilepath, "path-traversal"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromPath(localFilepath, "unsafe-file-upload"));

            return patterns;
        }

        public Dictionary<string, List<KeywordSearcher>> LoadFromEmbeddedAssembly(
            IConfiguration config,
            Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            // The config keys hold resource paths, not data; an unset key leaves that rule with an
            // empty list and a warning.
            SetKeywordsForRule("sql-injection", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride"));
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride"));

            return patterns;
        }
        
        private void SetKeywordsForRule(
            string ruleId,
            Dictionary<string, List<KeywordSearcher>> patterns,
            List<KeywordSearcher> rulePatterns)
        {
            rulePatterns = FilterKeywordsForLanguage(rulePatterns);

            // The indexer overwrites rather than adds, so a rule id repeated in the calls above
            // keeps only its last list.
            patterns[ruleId] = rulePatterns;

            // The count reported is after language filtering, since rulePatterns was reassigned
            // above.
            Logging.LogDebug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        private List<KeywordSearcher> GetKeywordsFromPath(
            string basePath,
            string ruleId)
        {
            string resourcePath = Path.Combine(basePath, ruleId, "keywords.json");
            string jsonText = _resourceLoader.Load(resourcePath, null);

            if (string.IsNullOrEmpty(jsonText))
            {
                Logging.LogWarning(() => "No keywords data loaded for " + resourcePath);
                return _emptyList;
            }

            try
            {
                var keywords = JsonUtil.DeserializeObject<List<KeywordSearcher>>(jsonText);
                return keywords;
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() =>
                    $"Could not read local keyword content for {ruleId} from {resourcePath}. Error: {ex}");
            }

            return _emptyList;
        }

        private List<KeywordSearcher> GetKeywordsFromAssembly(
            IConfiguration config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            string resourcePath = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.LogWarning(() =>
                    $"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");

                return _emptyList;
            }

            string jsonText = _resourceLoader.Load(resourcePath, embeddedAssembly);
            // Empty resource text is handled the same way as an unset key: warn and return the
            // empty list.
            if (string.IsNullOrEmpty(jsonText))
            {
                Logging.LogWarning(() =>
                    $"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");

                return _emptyList;
            }

            try
            {
                var keywords = JsonUtil.DeserializeObject<List<KeywordSearcher>>(jsonText);
                return keywords;
            }
            catch (Exception ex)
            {
                // This overload takes a format string and arguments instead of a deferred message
                // lambda.
                Logging.LogWarning("Could not read content for override: {0}. Error: {1}", overrideProperty, ex);
            }

            return _emptyList;
        }

        private List<KeywordSearcher> FilterKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // With language "X", a searcher with null Languages is kept as language-neutral, one
            // listing "X" and "Y" is kept, and one listing only "Y" is removed; ToList returns a
            // new list.
            return localKeywords.Where(p => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
