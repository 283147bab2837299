/*
 * Applies local overrides to the server-supplied pattern searchers for five fixed rule ids,
 * following the same flow as the keyword loader. For each rule, it fetches the text named by a
 * rule-specific configuration property, parses it as a JSON list of PatternSearcher, and keeps
 * only entries whose Languages include the language given at construction. A rule's dictionary
 * entry is overwritten only when that filtered list is non-empty. A missing or unparsable file, or
 * one listing only other languages, leaves the server patterns in place.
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
    public class PatternLoader
    {
        private readonly IResourceLoader _resourceLoader;

        readonly string _currentLanguage;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _currentLanguage = language;
        }

        /// <summary>
        /// The dictionary is updated in place and the same instance is returned; keys for rules
        /// outside the five listed are never touched.
        /// </summary>
        public Dictionary<string, List<PatternSearcher>> Load(Dictionary<string, List<PatternSearcher>> patterns, IConfiguration config, Assembly assemblyWithResources)
        {

            LoadPatterns("sql-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride");
            LoadPatterns("cmd-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride");
            LoadPatterns("reflected-xss", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride");
            LoadPatterns("path-traversal", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride");
            LoadPatterns("unsafe-file-upload", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride");

            return patterns;
        }

        private void LoadPatterns(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, IConfiguration config, Assembly assemblyWithResources, string overrideProperty)
        {
            // Only the rule id is validated here; the property name is passed straight on to the
            // resource loader.
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }

            var rulePatterns = GetLocalPatternDefinitions(config, assemblyWithResources, overrideProperty);

            // By default, use teamserver values
            if (rulePatterns == null)
            {
                // Either a missing key or a null server list is logged as 0 patterns; the lambda
                // lets the logger build the message only when it evaluates it.
                var count = patterns.TryGetValue(ruleId, out var patternsToAdd) ? patternsToAdd?.Count ?? 0 : 0;
                Logging.LogDebug(() => $"Using {count} patterns from Telrario for '{ruleId}' (local patterns were invalid or not found).");

                return;
            }

            // Example: a file with 4 patterns, 2 of which list the current language, replaces the
            // rule's server list with those 2.
            rulePatterns = FilterPatternsByCurrentLanguage(rulePatterns);

            if (rulePatterns.Count == 0)
            {
                var count = patterns.TryGetValue(ruleId, out var patternsToAdd) ? patternsToAdd?.Count ?? 0 : 0;
                Logging.LogDebug(() => $"Using {count} patterns from Telrario for '{ruleId}' (0 local patterns found).");

                return;
            }

            // Assigning by indexer adds the rule if the server sent none and replaces it
            // otherwise.
            patterns[ruleId] = rulePatterns;
            Logging.LogDebug(() => $"Loaded {patterns[ruleId].Count} local patterns '{ruleId}'.");
        }

        private List<PatternSearcher> GetLocalPatternDefinitions(IConfiguration config, Assembly assemblyWithResources, string propertyKeyName)
        {
            var overrideContents = _resourceLoader.Load(config, propertyKeyName, assemblyWithResources);

            if (string.IsNullOrEmpty(overrideContents))
            {
                return null;
            }

            try
            {
                // Parsing failures are caught and logged, so one bad override file affects only
                // its own rule.
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(overrideContents);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not read content for override: {propertyKeyName}. Error: {e}");
            }

            return null;
        }

        private List<PatternSearcher> FilterPatternsByCurrentLanguage(List<PatternSearcher> patternSearchers)
        {
            return patternSearchers.Where(FilterPredicate).ToList();
        }
        
        
        private bool FilterPredicate(PatternSearcher patternSearcher)
        {
            return patternSearcher.Languages.Contains(_currentLanguage);
        }
    }
}
