/*
 * Replaces the keyword lists of five named Protect rules with local overrides when an override is
 * configured and has entries for the agent's language. For each rule, the override text comes
 * through the IResourceLoader, is parsed as a JSON list of KeywordSearcher, and is filtered to
 * entries whose Languages contain the language given at construction. A missing, empty, unparsable
 * or fully filtered-out override leaves the rule's existing entry alone. Otherwise that dictionary
 * entry is overwritten, so the caller's dictionary is changed in place as well as returned.
 */
using System;
using System.Linq;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Reflection;
namespace NordaRel.ProtectResources
{
    public class KeywordLoader
    {
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Language an override entry must list to be kept.
        /// </summary>
        private readonly string _language;

        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        public Dictionary<string, List<KeywordSearcher>> Load(
            Dictionary<string, List<KeywordSearcher>> keywords,
            IConfig config,
            Assembly assemblyWithResources)
        {
            // Load the overrides if available
            UseLocalKeywordsIfFound("sql-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");
            UseLocalKeywordsIfFound("cmd-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride");
            UseLocalKeywordsIfFound("reflected-xss", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride");
            UseLocalKeywordsIfFound("path-traversal", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride");
            UseLocalKeywordsIfFound("unsafe-file-upload", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride");

            // Rules that had no entry in the incoming dictionary are added when a usable override
            // exists for them.
            return keywords;
        }

        private void UseLocalKeywordsIfFound(
            string ruleId,
            Dictionary<string, List<KeywordSearcher>> keywords,
            IConfig config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            // Both guards run before anything is loaded, so a null rule id or property throws
            // ArgumentNullException.
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }
            if (overrideProperty == null)
            {
                throw new ArgumentNullException(nameof(overrideProperty));
            }

            var localKeywords = GetLocalKeywords(config, embeddedAssembly, overrideProperty);
            // If the value for this provider was not set, or we got a null back due to an error, just return the
            // TS based one
            if (localKeywords == null)
            {
                // The count serves only the log message; it is 0 both when the rule has no entry
                // and when its entry is null.
                var count = keywords.TryGetValue(ruleId, out var defaultKeywords) ? defaultKeywords?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' keywords from Telrario for rule:{ruleId} (local keywords were invalid or not found).");
                return;
            }
            // Filtering can empty the list, e.g. three entries all for other languages give zero
            // and lead to the fallback below.
            localKeywords = GetKeywordsForLanguage(localKeywords);
            // If we got a non-null value, but the language didn't match, just message, and use the TS based setting
            if (localKeywords.Count == 0)
            {
                var count = keywords.TryGetValue(ruleId, out var defaultKeywords) ? defaultKeywords?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' keywords from Telrario for rule:{ruleId} (0 local keywords found).");
                return;
            }
            // We have a value set for this provider
            keywords[ruleId] = localKeywords;

            Logging.LogDebug($"Loaded {keywords[ruleId].Count} local keywords for rule:{ruleId}.");
        }

        private List<KeywordSearcher> GetLocalKeywords(IConfig config, Assembly embeddedAssembly, string overrideProperty)
        {
            var localKeywords = _resourceLoader.Load(config, overrideProperty, embeddedAssembly);
            if (string.IsNullOrEmpty(localKeywords))
            {
                // Null rather than an empty list signals that there is no usable override, so the
                // caller keeps the existing keywords.
                return null;
            }
            try
            {
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(localKeywords);
            }
            catch (Exception e)
            {
                // Parse failures are logged as warnings and swallowed; the method then returns
                // null and the rule keeps its existing keywords.
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {e}");
            }
            return null;
        }

        /// <summary>
        /// An entry is kept when its Languages contains the configured language, so an entry
        /// listing several languages survives if any one matches.
        /// </summary>
        private List<KeywordSearcher> GetKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // see if the language from the local source matches
            return localKeywords.Where(p => p.Languages.Contains(_language)).ToList();
        }
    }
}
