/*
 * Replaces the keyword searchers for five protect rules with ones from override resources, when
 * those are present, parse, and match the configured language. Load runs LoadRuleKeywords once per
 * rule id, each with its own config property. That method fetches JSON through the injected
 * IResourceLoader via GetKeywordsFromOverride, keeps only entries for this loader's language, and
 * writes the result into the caller's dictionary. The same dictionary is changed in place and
 * returned. A rule keeps its existing entry whenever its override yields nothing usable.
 */
namespace Telrario.TeamServer4.ProtectResources
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Protect;
    using DalteNo.Utilities;

    /// <summary>
    /// Responsible for loading default keywords with possible overrides from the configuration.
    /// </summary>
    public class KeywordLoader
    {
        private readonly IResourceLoader resourceLoader;
        /// <summary>
        /// Language that an override entry must list in its Languages to be kept.
        /// </summary>
        private readonly string language;

        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            this.resourceLoader = resourceLoader;
            this.language = language;
        }

        public Dictionary<string, List<KeywordSearcher>> Load(
            Dictionary<string, List<KeywordSearcher>> keywords,
            IConfiguration config,
            Assembly assemblyWithResources)
        {
            // Each rule is handled on its own, so an override that is missing or fails to parse
            // for one rule doesn't stop the later rules from loading.
            LoadRuleKeywords(
                "sql-injection",
                keywords,
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_sqlinjection_keywordsoverride");

            LoadRuleKeywords(
                "cmd-injection",
                keywords,
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_cmdinjection_keywordsoverride");

            LoadRuleKeywords(
                "reflected-xss",
                keywords,
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_xss_keywordsoverride");

            LoadRuleKeywords(
                "path-traversal",
                keywords,
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_pathtraversal_keywordsoverride");

            LoadRuleKeywords(
                "unsafe-file-upload",
                keywords,
                config,
                assemblyWithResources,
                "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride");

            return keywords;
        }

        private void LoadRuleKeywords(
            string ruleId,
            Dictionary<string,
            List<KeywordSearcher>> keywords,
            IConfiguration config,
            Assembly assemblyWithResources,
            string overrideProperty)
        {
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }

            if (overrideProperty == null)
            {
                throw new ArgumentNullException(nameof(overrideProperty));
            }

            List<KeywordSearcher> keywordsFromOverride = GetKeywordsFromOverride(config, assemblyWithResources, overrideProperty);

            // Null covers both content that is missing and content that failed to parse.
            if (keywordsFromOverride == null)
            {
                // if there is no usable override
                // then the default keywords remain untouched
                int numberOfLocalKeywords = keywords.TryGetValue(ruleId, out var localKeywords) ? localKeywords.Count : 0;
                Logging.LogDebug(() => $"Using {numberOfLocalKeywords} keywords from Telrario for '{ruleId}' (local keywords were invalid or not found).");
                return;
            }

            // Filtering runs after deserialization. An override that parses but holds only entries
            // for other languages therefore lands in the empty-list branch below.
            keywordsFromOverride = FilterKeywordsFromOverride(keywordsFromOverride);

            if (keywordsFromOverride.Count == 0)
            {
                // if, after filtering out invalid or old keywords, there is nothing left
                // then the old keywords will be left untouched
                int numberOfLocalKeywords = keywords.TryGetValue(ruleId, out var localKeywords) ? localKeywords.Count : 0;
                Logging.LogDebug(() => $"Using {numberOfLocalKeywords} keywords from Telrario for '{ruleId}' (0 local keywords found).");
                return;
            }

            // The override replaces the whole list rather than merging with the existing entries.
            // For example, an override of 3 entries where 2 list this language sets the rule to
            // exactly those 2.
            keywords[ruleId] = keywordsFromOverride;
            Logging.LogDebug(() => $"Loaded {keywords[ruleId].Count} local keywords for '{ruleId}'.");
        }

        private List<KeywordSearcher> GetKeywordsFromOverride(
            IConfiguration config,
            Assembly assemblyWithResources,
            string overrideProperty)
        {
            string overrideContent = resourceLoader.Load(config, overrideProperty, assemblyWithResources);

            if (string.IsNullOrEmpty(overrideContent))
            {
                // if no override content is found
                // then return null
                return null;
            }

            // Parse errors are caught and logged as a warning naming the property. Bad content
            // thus ends in the same null result as no content.
            try
            {
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(overrideContent);
            }
            catch (Exception exception)
            {
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {exception}");
            }

            return null;
        }

        private List<KeywordSearcher> FilterKeywordsFromOverride(List<KeywordSearcher> overrideKeywords)
        {
            return overrideKeywords
                .Where(this.IsSameLanguage)
                .ToList();
        }

        private bool IsSameLanguage(KeywordSearcher keywordDefinition)
        {
            // An entry is kept when its Languages contains this loader's language; all other
            // entries are dropped.
            return keywordDefinition.Languages.Contains(language);
        }
    }
}
