/*
 * Overlays locally configured regex-style pattern lists onto the per-rule dictionary for the same
 * five Protect rules used by the keyword overrides. For each rule, override text is fetched
 * through the IResourceLoader, parsed as a JSON list of PatternSearcher, and reduced to entries
 * whose Languages include the constructor's language. Only a non-empty filtered list replaces the
 * rule's entry. In every other case, including absent text or a JSON error, the existing entry
 * stays as it was. The same dictionary instance is updated and returned.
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
    public class PatternLoader
    {
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Entries whose Languages do not include this value are dropped from any override.
        /// </summary>
        private readonly string _language;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        public Dictionary<string, List<PatternSearcher>> Load(
            Dictionary<string, List<PatternSearcher>> patterns,
            IConfig config,
            Assembly assemblyWithResources)
        {
            // Load the overrides if available
            UseLocalPatternsIfFound("sql-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride");
            UseLocalPatternsIfFound("cmd-injection", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride");
            UseLocalPatternsIfFound("reflected-xss", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride");
            UseLocalPatternsIfFound("path-traversal", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride");
            UseLocalPatternsIfFound("unsafe-file-upload", patterns, config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride");

            // Same instance as passed in; a rule missing from it is added when a usable override
            // exists.
            return patterns;
        }

        private void UseLocalPatternsIfFound(
            string ruleId,
            Dictionary<string, List<PatternSearcher>> patterns,
            IConfig config,
            Assembly embeddedAssembly,
            string overrideProperty)
        {
            // Only ruleId is checked here; with LocalResourceLoader a null override property
            // throws there instead.
            if (ruleId == null)
            {
                throw new ArgumentNullException(nameof(ruleId));
            }

            var localPatterns = GetLocalPatterns(config, embeddedAssembly, overrideProperty);
            // If the value for this provider was not set, or we got a null back due to an error, just return the
            // TS based one
            if (localPatterns == null)
            {
                // Used only for logging: 0 when the rule is absent or its list is null.
                var count = patterns.TryGetValue(ruleId, out var defaultPatterns) ? defaultPatterns?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' patterns from Telrario for rule:{ruleId} (local patterns were invalid or not found).");
                return;
            }
            // For example, an override of two entries where only one lists the configured language
            // keeps one.
            localPatterns = GetPatternsForLanguage(localPatterns);
            // If we got a non-null value, but the language didn't match, just message, and use the TS based setting
            if (localPatterns.Count == 0)
            {
                var count = patterns.TryGetValue(ruleId, out var defaultPatterns) ? defaultPatterns?.Count ?? 0 : 0;
                Logging.LogDebug($"Using '{count}' patterns from Telrario for rule:{ruleId} (0 local patterns found).");
                return;
            }
            // We have a value set for this provider
            patterns[ruleId] = localPatterns;

            Logging.LogDebug($"Loaded {patterns[ruleId].Count} local patterns for rule:{ruleId}.");
        }

        private List<PatternSearcher> GetLocalPatterns(IConfig config, Assembly embeddedAssembly, string overrideProperty)
        {
            var localPatterns = _resourceLoader.Load(config, overrideProperty, embeddedAssembly);
            if (string.IsNullOrEmpty(localPatterns))
            {
                // Null tells the caller to fall back to the existing patterns.
                return null;
            }
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(localPatterns);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so a malformed override never stops the
                // other rules from loading.
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {e}");
            }
            return null;
        }

        /// <summary>
        /// The match is made on each entry's Languages, so an entry listing several languages is
        /// kept if any one equals the configured language.
        /// </summary>
        private List<PatternSearcher> GetPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // see if the language from the local source matches
            return localPatterns.Where(p => p.Languages.Contains(_language)).ToList();
        }
    }
}
