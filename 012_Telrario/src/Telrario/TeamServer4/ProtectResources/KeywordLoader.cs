/*
 * For each of five fixed rule ids, replaces that rule's keyword list in the caller's dictionary
 * with one read from an override config property. The override text comes from the resource
 * loader, is parsed as a JSON list of keyword searchers and filtered to the configured language. A
 * missing, empty, unparseable or language-empty override leaves the existing entry untouched and
 * only logs how many keywords stay in use. The dictionary is changed in place and the same
 * instance is returned.
 */
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telrario.TeamServer4.ProtectResources
{
    public class KeywordLoader
    {
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Language tag each override entry's Languages collection must contain for the entry to be
        /// kept.
        /// </summary>
        private readonly string _language;

        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// The dictionary must be non-null, since every outcome of each rule reads or writes it; a
        /// rule id missing from it is added only when its override supplies matching entries.
        /// </summary>
        public Dictionary<string, List<KeywordSearcher>> Load(Dictionary<string, List<KeywordSearcher>> keywords, IConfig config, Assembly assemblyWithResources)
        {
            // Each call touches only its own key, so their order does not affect the result.
            this.UseLocalKeywordsIfFound("sql-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");
            this.UseLocalKeywordsIfFound("cmd-injection", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride");
            this.UseLocalKeywordsIfFound("reflected-xss", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride");
            this.UseLocalKeywordsIfFound("path-traversal", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride");
            this.UseLocalKeywordsIfFound("unsafe-file-upload", keywords, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride");
            return keywords;
        }

        private void UseLocalKeywordsIfFound(
            string ruleId,
            Dictionary<string, List<KeywordSearcher>> keywords,
            IConfig config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            if (ruleId == null)
            {
                throw new ArgumentNullException("ruleId");
            }

            if (overrideProperty == null)
            {
                throw new ArgumentNullException("overrideProperty");
            }

            var localKeywords = GetLocalKeywords(config, embeddedAssembly, overrideProperty);

            if (localKeywords == null)
            {
                int count;
                // A missing key and a null list are both reported as 0.
                count = keywords.TryGetValue(ruleId, out var list) ? list?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' keywords from Telrario for rule:{ruleId} (local keywords were invalid or not found).");
                return;
            }

            // The filter can empty the list, for example when every entry lists only other
            // languages; that case is handled next.
            localKeywords = GetKeywordsForLanguage(localKeywords);

            if (localKeywords.Count == 0)
            {
                int count;
                count = keywords.TryGetValue(ruleId, out var list) ? list?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' keywords from Telrario for rule:{ruleId} (0 local keywords found).");
                return;
            }

            // Replaces rather than merges: the rule's previous keywords are discarded.
            keywords[ruleId] = localKeywords;
            Logging.LogDebug($"Loaded {keywords[ruleId].Count} local keywords for rule:{ruleId}.");
        }

        private List<KeywordSearcher> GetLocalKeywords(IConfig config, Assembly embeddedAssembly, string overrideProperty)
        {
            var localKeywordsString = _resourceLoader.Load(config, overrideProperty, embeddedAssembly);

            // Null and empty text both mean no override for this rule.
            if (string.IsNullOrEmpty(localKeywordsString))
            {
                return null;
            }
            try
            {
                // A parse failure is logged as a warning and falls through to null, which the
                // caller treats the same as an absent override.
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(localKeywordsString);
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {ex}");
            }

            return null;
        }

        private List<KeywordSearcher> GetKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // Keeps entries whose Languages collection contains the exact language value given at
            // construction.
            return localKeywords.Where(p => p.Languages.Contains(_language)).ToList();
        }


    }
}
