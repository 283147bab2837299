/*
 * Keeps two indexes, one for assess mode and one for protect mode, each keyed by rule id or by
 * "all-rules" and holding matchers for the exclusions under that key. Exclusions rejected by
 * ExclusionProcessor.IsValid are dropped while the indexes are built in the constructor.
 * IsExcludedByUrl picks an index by mode, tries the all-rules matchers first, then those stored
 * under the rule id. It returns true on the first matcher that accepts the URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions
{
    public class UrlExclusionProcessor
    {
        /// <summary>
        /// Filled from each exclusion's AssessmentRules names, or under "all-rules" when assess
        /// mode has no rule list.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> policyAssessmentIndex;
        /// <summary>
        /// Filled from each exclusion's Rules names, or under "all-rules" when defend mode has no
        /// rule list.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> policyProtectIndex;

        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions)
        {
            policyAssessmentIndex = new Dictionary<string, List<UrlExclusionMatcher>>();
            policyProtectIndex = new Dictionary<string, List<UrlExclusionMatcher>>();

            // Null or empty input leaves both indexes empty, so every later lookup returns false.
            if (urlExclusions == null || urlExclusions.Count <= 0) return;
            
            Logging.LogVerbose(() => $"{"UrlExclusionProcessor"} initializing {urlExclusions.Count} exclusions");
            foreach (var exclusion in urlExclusions)
            {
                Add(exclusion);
            }
        }

        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            Dictionary<string, List<UrlExclusionMatcher>> index;

            // Every mode other than Protect uses the assessment index.
            switch (mode)
            {
                case ExclusionMode.Protect:
                    index = policyProtectIndex;
                    break;
                default:
                    index = policyAssessmentIndex;
                    break;
            }

            if (index.Count == 0)
            {
                return false;
            }

            // An empty URI is rejected before any matcher runs, so even an ALL exclusion with no
            // patterns does not exclude it.
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            List<UrlExclusionMatcher> exclusions;
            // All-rules matchers apply whatever ruleId is passed, including null.
            if (index.TryGetValue("all-rules", out exclusions))
            {
                if (exclusions.Exists(matcher => matcher.MatchesUri(uri)))
                {
                    return true;
                }
            }

            // A null or empty ruleId gets only the all-rules check above.
            if (string.IsNullOrEmpty(ruleId) || !index.TryGetValue(ruleId, out exclusions))
            {
                return false;
            }

            if (exclusions.Exists(matcher => matcher.MatchesUri(uri)))
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Each key is indexed on its own. With modes {"assess","defend"}, AssessmentRules ["a"]
        /// and empty Rules, the exclusion goes under "a" in the assessment index and under
        /// "all-rules" in the protect index. The rule lists are indexed whether or not their mode
        /// is listed.
        /// </summary>
        private void Add(UrlExclusion urlExclusion)
        {
            if (!ExclusionProcessor.IsValid(urlExclusion)) return;

            var modes = urlExclusion.Modes;

            // Modes are compared as the exact strings "assess" and "defend".
            var hasAssess = modes.Contains("assess");
            var hasAllRulesActive = hasAssess && (urlExclusion.AssessmentRules == null ||
                                                      urlExclusion.AssessmentRules.Count == 0);
            var hasDefend = modes.Contains("defend");
            var hasAllRulesProtect =
                hasDefend && (urlExclusion.Rules == null || urlExclusion.Rules.Count == 0);
            if (hasAllRulesActive)
            {
                Add(policyAssessmentIndex, "all-rules", urlExclusion);
            }

            if (hasAllRulesProtect)
            {
                Add(policyProtectIndex, "all-rules", urlExclusion);
            }

            if (urlExclusion.AssessmentRules != null)
            {
                foreach (var rule in urlExclusion.AssessmentRules)
                {
                    Add(policyAssessmentIndex, rule, urlExclusion);
                }
            }

            if (urlExclusion.Rules != null)
            {
                foreach (var rule in urlExclusion.Rules)
                {
                    Add(policyProtectIndex, rule, urlExclusion);
                }
            }
        }

        /// <summary>
        /// True once any valid exclusion has been indexed under "all-rules" for the chosen mode.
        /// </summary>
        public bool HasExclusionsForAllRules(ExclusionMode mode)
        {
            switch (mode)
            {
                case ExclusionMode.Protect:
                    return policyProtectIndex.ContainsKey("all-rules");
                default:
                    return policyAssessmentIndex.ContainsKey("all-rules");
            }
        }

        /// <summary>
        /// Each call builds a new matcher, so an exclusion filed under several keys compiles its
        /// patterns once per key. A rule name repeated in one list adds two matchers under that
        /// key.
        /// </summary>
        private static void Add(IDictionary<string, List<UrlExclusionMatcher>> index, string key, UrlExclusion exclusion)
        {
            if (!index.ContainsKey(key))
            {
                index[key] = new List<UrlExclusionMatcher>();
            }

            index[key].Add(new UrlExclusionMatcher(exclusion));
        }
    }
}
