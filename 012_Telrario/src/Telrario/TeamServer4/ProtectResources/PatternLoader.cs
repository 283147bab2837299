/*
 * For each of five fixed rule ids, replaces that rule's pattern list in the caller's dictionary
 * with one read from an override config property. The text comes from the resource loader, is
 * parsed as a JSON list of pattern searchers and is narrowed to entries for the configured
 * language. If the override is absent, empty, fails to parse or has no entry for the language, the
 * existing entry stays and only its count is logged. The dictionary passed in is changed in place
 * and returned.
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
    public class PatternLoader
    {

        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Language tag kept entries must list in their Languages collection.
        /// </summary>
        private readonly string _language;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// The dictionary must be non-null because every outcome reads or writes it; a rule not yet
        /// present gains a key only when its override has matching entries.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> Load(Dictionary<string, List<PatternSearcher>> patterns, IConfig config, Assembly assemblyWithResources)
        {
            // The five rules are independent keys, so the call order does not change the outcome.
            this.UseLocalPatternsIfFound("sql-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride");
            this.UseLocalPatternsIfFound("cmd-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride");
            this.UseLocalPatternsIfFound("reflected-xss", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride");
            this.UseLocalPatternsIfFound("path-traversal", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride");
            this.UseLocalPatternsIfFound("unsafe-file-upload", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride");
            return patterns;
        }

        private void UseLocalPatternsIfFound(
            string ruleId,
            Dictionary<string, List<PatternSearcher>> patterns,
            IConfig config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            if (ruleId == null)
            {
                throw new ArgumentNullException("ruleId");
            }

            var localPatterns = GetLocalPatterns(config, embeddedAssembly, overrideProperty);

            if (localPatterns == null)
            {
                int count;
                // Reports 0 both when the rule is absent and when its list is null.
                count = patterns.TryGetValue(ruleId, out var list) ? list?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' patterns from Telrario for rule:{ruleId} (local patterns were invalid or not found).");
                return;
            }

            // Filtering may leave nothing, for example when every entry lists only other
            // languages; the next check keeps the existing patterns then.
            localPatterns = GetPatternsForLanguage(localPatterns);

            if (localPatterns.Count == 0)
            {
                int count;
                count = patterns.TryGetValue(ruleId, out var list) ? list?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' patterns from Telrario for rule:{ruleId} (0 local patterns found).");
                return;
            }

            // Overwrites the rule's patterns wholesale; entries from the incoming dictionary are
            // not merged in.
            patterns[ruleId] = localPatterns;
            Logging.LogDebug($"Loaded {patterns[ruleId].Count} local patterns for rule:{ruleId}.");
        }

        private List<PatternSearcher> GetLocalPatterns(IConfig config, Assembly embeddedAssembly, string overrideProperty)
        {
            var localPatternsString = _resourceLoader.Load(config, overrideProperty, embeddedAssembly);

            // Null and empty text are both treated as no override.
            if (string.IsNullOrEmpty(localPatternsString))
            {
                return null;
            }
            try
            {
                // A parse exception is logged as a warning and the method returns null, the same
                // result as a missing override.
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(localPatternsString);
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {ex}");
            }

            return null;
        }

        private List<PatternSearcher> GetPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // An entry is kept only when its Languages collection contains the exact language
            // value given at construction.
            return localPatterns.Where(p => p.Languages.Contains(_language)).ToList();
        }
    }
}
