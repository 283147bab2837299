/*
 * Answers whether a URL is excluded from a given rule in assess or defend mode. The constructor
 * sorts each valid exclusion into two dictionaries keyed by rule id, where the all-rules key holds
 * exclusions that name no rules for that mode. Each entry gets its own UrlExclusionMatcher with
 * compiled patterns. IsExcludedByUrl picks a dictionary by mode, tries the all-rules matchers
 * first and then those for the rule id; the dictionaries are filled only in the constructor.
 */
namespace LanlaTra.Sensors.Exclusions
{
    using System;
    using System.Collections.Generic;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;

    /// <summary>
    /// Handles URL-based exclusions with efficient regex matching.
    /// </summary>
    public class UrlExclusionProcessor
    {
        /// <summary>
        /// Key for exclusions that apply to every rule of a mode.
        /// </summary>
        private const string ALL_RULES_KEY = "all-rules";
        /// <summary>
        /// Strings matched against each exclusion's Modes list.
        /// </summary>
        private const string ModeAssess = "assess";
        private const string ModeDefend = "defend";

        /// <summary>
        /// Maps a rule id, or the all-rules key, to the matchers for that mode.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _assessDict = new Dictionary<string, List<UrlExclusionMatcher>>();
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _defendDict = new Dictionary<string, List<UrlExclusionMatcher>>();

        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions)
        {
            if (urlExclusions != null && urlExclusions.Count > 0)
            {
                Logging.LogVerbose($"{nameof(UrlExclusionProcessor)} initializing {urlExclusions.Count} exclusions");

                foreach (var urlEx in urlExclusions)
                {
                    this.AddExclusion(urlEx);
                }
            }
        }

        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            // ExclusionMode.Protect reads the defend map; any other mode reads the assess map.
            var dict = mode == ExclusionMode.Protect ? _defendDict : _assessDict;

            // An empty map or an empty URI is never excluded, so a match-all matcher never sees an
            // empty URI.
            if (dict.Count == 0 || string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // Check global exclusions first
            if (dict.TryGetValue(ALL_RULES_KEY, out var globalMatchers) && globalMatchers.Exists(r => r.MatchesUri(uri)))
            {
                return true;
            }

            // Check rule-specific exclusions
            return !string.IsNullOrEmpty(ruleId)
                   && dict.TryGetValue(ruleId, out var ruleSpecificMatchers)
                   && ruleSpecificMatchers.Exists(r => r.MatchesUri(uri));
        }

        private void AddExclusion(UrlExclusion urlEx)
        {
            // Exclusions that ExclusionProcessor rejects are dropped without being registered.
            if (!ExclusionProcessor.IsValid(urlEx))
            {
                return;
            }

            // Do we use assessmentrules if they are defined.
            bool useAssessGlobal = urlEx.Modes.Contains(ModeAssess)
                                   && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            // Example: Modes {"assess","defend"}, no AssessmentRules and Rules {"r1"} registers
            // the exclusion under all-rules for assess and under "r1" for defend.
            bool useDefendGlobal = urlEx.Modes.Contains(ModeDefend)
                                   && (urlEx.Rules == null || urlEx.Rules.Count == 0);

            // Apply to all rules if no specific rules are defined
            if (useAssessGlobal)
            {
                UpdateExclusionMap(_assessDict, ALL_RULES_KEY, urlEx);
            }

            if (useDefendGlobal)
            {
                UpdateExclusionMap(_defendDict, ALL_RULES_KEY, urlEx);
            }

            // Add exclusions for specific assessment rules
            if (urlEx.AssessmentRules != null)
            {
                // Rule lists are registered whether or not the matching mode appears in Modes.
                foreach (var ruleId in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, urlEx);
                }
            }

            // Add exclusions for specific protection rules
            if (urlEx.Rules != null)
            {
                foreach (var ruleId in urlEx.Rules)
                {
                    UpdateExclusionMap(_defendDict, ruleId, urlEx);
                }
            }
        }

        /// <summary>
        /// True when any exclusion is registered under all-rules for the mode, even if its patterns
        /// would not match a given URI.
        /// </summary>
        public bool HasExclusionsForAllRules(ExclusionMode mode)
        {
            var dict = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            return dict.ContainsKey(ALL_RULES_KEY);
        }

        /// <summary>
        /// Creates the list on the first use of a key. Each call adds a new matcher, so one
        /// exclusion registered under three keys compiles its patterns three times, and a repeated
        /// rule id adds a second matcher.
        /// </summary>
        private static void UpdateExclusionMap(
            Dictionary<string, List<UrlExclusionMatcher>> map,
            string ruleId,
            UrlExclusion exclusion)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<UrlExclusionMatcher>();
            }

            map[ruleId].Add(new UrlExclusionMatcher(exclusion));
        }
    }
}
