/*
 * Lets local override files replace, rule by rule, the keyword searchers received from the server
 * for five fixed rule ids. For each rule, the resource loader is asked for the text named by that
 * rule's configuration property. The text is deserialized as a JSON list of KeywordSearcher and
 * cut down to entries whose Languages include the language given at construction. The server list
 * in the dictionary is replaced only when that leaves at least one entry; otherwise it is left as
 * it was and a debug message records how many server keywords remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;

namespace Telrario.TeamServer4.ProtectResources
{
    public class KeywordLoader
    {
        private readonly IResourceLoader _resourceLoader;
        readonly string _currentLanguage;

        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _currentLanguage = language;
        }

        /// <summary>
        /// Mutates and returns the same dictionary the caller passed in; rules are processed in a
        /// fixed order and each touches only its own key.
        /// </summary>
        public Dictionary<string, List<KeywordSearcher>> Load(Dictionary<string, List<KeywordSearcher>> keywords, IConfiguration config, Assembly assemblyWithResources)
        {
            LoadRule("sql-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");
            LoadRule("cmd-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride");
            LoadRule("reflected-xss", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride");
            LoadRule("path-traversal", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride");
            LoadRule("unsafe-file-upload", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride");

            return keywords;
        }

        private void LoadRule(string ruleId, Dictionary<string, List<KeywordSearcher>> keywords, IConfiguration config, Assembly assemblyWithResources, string overrideProperty)
        {
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }

            if (overrideProperty == null)
            {
                throw new ArgumentNullException(nameof(overrideProperty));
            }

            var ruleKeywords = GetLocalKeywordDefinitions(config, assemblyWithResources, overrideProperty);

            if (ruleKeywords == null)
            {
                // Reports 0 both when the rule has no server entry and when its entry is null.
                var count = keywords.TryGetValue(ruleId, out var keywordsToAdd) ? keywordsToAdd?.Count ?? 0 : 0;
                Logging.LogDebug(() => $"Using {count} keywords from Telrario for '{ruleId}' (local keywords were invalid or not found).");

                return;
            }

            // Example: 3 local entries of which 1 lists the current language leave a 1-entry list,
            // which then replaces the server's list.
            ruleKeywords = FilterKeywordsByCurrentLanguage(ruleKeywords);

            // A local file whose entries all target other languages therefore cannot clear a
            // rule's server keywords.
            if (ruleKeywords.Count == 0)
            {
                var count = keywords.TryGetValue(ruleId, out var keywordsToAdd) ? keywordsToAdd?.Count ?? 0 : 0;
                Logging.LogDebug(() => $"Using {count} keywords from Telrario for '{ruleId}' (0 local keywords found).");

                return;
            }

            keywords[ruleId] = ruleKeywords;
            Logging.LogDebug(() => $"Loaded {keywords[ruleId].Count} local keywords for '{ruleId}'.");
        }

        private List<KeywordSearcher> GetLocalKeywordDefinitions(IConfiguration config, Assembly assemblyWithResources, string propertyKeyName)
        {
            var overrideContents = _resourceLoader.Load(config, propertyKeyName, assemblyWithResources);

            if (string.IsNullOrEmpty(overrideContents))
            {
                return null;
            }

            try
            {
                // Any deserialization failure is logged and turned into null, which LoadRule
                // treats the same as a missing override.
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(overrideContents);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not read content for override: {propertyKeyName}. Error: {e}");
            }

            return null;
        }

        private List<KeywordSearcher> FilterKeywordsByCurrentLanguage(List<KeywordSearcher> keywordSearchers)
        {
            return keywordSearchers.Where(FilterPredicate).ToList();
        }
        
        private bool FilterPredicate(KeywordSearcher kwSearcher)
        {
            // Entries are kept only when their Languages include the value passed to the
            // constructor.
            return kwSearcher.Languages.Contains(_currentLanguage);
        }
    }
}
