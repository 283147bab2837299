using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    /// <summary>
    /// This class handles the processing of URL exclusions when configured by the TS.
    /// </summary>
    public class UrlExclusionProcessor
    {
        // Two dictionaries are used, one for assess and one for protect, each with the key
        // being the rule id.  The value of the dictionary is a List of
        // runtime url matchers built from URL exclusions that include the rule with the same
        // key.  The lookup of the assess/protect and then rule-id quickly finds the list of
        // url exclusions for that rule.  However, if a rule-id key is not found, then there could be a general
        // exclusion for all rules.  These are in the "all-rules" key.
        // The entries in the lists will then have to be compared to the uri.
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _assessDict = new Dictionary<string, List<UrlExclusionMatcher>>();
        /// <summary>
        /// The protect mode is keyed by the "defend" mode string and by the Rules list. Assess uses
        /// AssessmentRules.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _defendDict = new Dictionary<string, List<UrlExclusionMatcher>>();

        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions)
        {
            // A null or empty list leaves both dictionaries empty, so IsExcludedByUrl always
            // returns false.
            if (urlExclusions == null || urlExclusions.Count <= 0)
            {
                return;
            }

            Logging.LogVerbose(() => $"{nameof(UrlExclusionProcessor)} initializing {urlExclusions.Count} exclusions");
            foreach (var urlExclusion in urlExclusions)
            {
                AddExclusion(urlExclusion);
            }
        }

        /// <summary>
        /// This method is called by <see cref="ExclusionProcessor"/> when checking to see if an
        /// exclusion exists.  This URL can have multiple URL pattern restrictions. If there are none, then
        /// the exclusion matches the rule for all uris.
        /// </summary>
        /// <param name="mode">The mode of operation: Protect or Assess</param>
        /// <param name="ruleId">The rule Id</param>
        /// <param name="uri">The URI of the website from which the data was sent</param>
        /// <returns></returns>
        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            // Based on mode set the exclusionMap to that determined by the mode
            var rulesToUrisMap = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            // if there are no exclusions for the mode return false
            if (rulesToUrisMap.Count == 0)
            {
                return false;
            }

            // An empty URI is never excluded, even by an EXACT exclusion with no patterns.
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // Look for an exclusion for: 
            // 1) all rules.  no rule restrictions.  only URL pattern restrictions if there are any.
            // 2) any rules.  a rule restriction matching the rule passed in plus
            //                URL pattern restrictions if there are any.
            if (rulesToUrisMap.TryGetValue("all-rules", out var allRulesExclusions))
            {
                // The "all-rules" exclusions are checked first and apply whatever the ruleId is,
                // including null.
                if (allRulesExclusions.Exists(r => r.MatchesUri(uri)))
                {
                    return true;
                }
            }
            // Rule-specific lists are consulted only for a non-empty ruleId that has an entry.
            if (!string.IsNullOrEmpty(ruleId) && rulesToUrisMap.TryGetValue(ruleId, out var exclusions))
            {
                if (exclusions.Exists(r => r.MatchesUri(uri)))
                {
                    return true;
                }
            }

            return false;
        }

        private void AddExclusion(UrlExclusion urlEx)
        {
            // if not valid, do not add it
            if (!ExclusionProcessor.IsValid(urlEx))
            {
                return;
            }
            // This two booleans are for the case when all rules are specified
            var allAssessRules = urlEx.Modes.Contains("assess") &&
                                 (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            // An exclusion with both modes and no rules lands under "all-rules" in both
            // dictionaries. An exclusion with rules is added once per listed rule id.
            var allDefendRules = urlEx.Modes.Contains("defend") &&
                                 (urlEx.Rules == null || urlEx.Rules.Count == 0);
            if (allAssessRules)
            {
                UpdateExclusionMap(_assessDict, "all-rules", urlEx);
            }

            if (allDefendRules)
            {
                UpdateExclusionMap(_defendDict, "all-rules", urlEx);
            }

            // Add the exclusion for each of the specified rules
            if (urlEx.AssessmentRules != null)
            {
                // Duplicate rule ids add the same exclusion twice to one list. Lookups still give
                // the same result.
                foreach (var assessRuleId in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, assessRuleId, urlEx);
                }
            }

            if (urlEx.Rules != null)
            {
                foreach (var defendRuleId in urlEx.Rules)
                {
                    UpdateExclusionMap(_defendDict, defendRuleId, urlEx);
                }
            }
        }

        /// <summary>
        /// Check if there are URL Exclusions for all rules
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public bool HasExclusionsForAllRules(ExclusionMode mode)
        {
            return (mode == ExclusionMode.Protect ? _defendDict : _assessDict)
                .ContainsKey("all-rules");
        }
        
        /// <summary>
        /// Each call builds a new matcher, which recompiles its regexes, so one exclusion listed
        /// under three rules compiles its patterns three times.
        /// </summary>
        private static void UpdateExclusionMap(IDictionary<string, List<UrlExclusionMatcher>> map, string ruleId,
            UrlExclusion exclusion)
        {
            // if the map does not already contain the ruleId, add it
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<UrlExclusionMatcher>();
            }
            map[ruleId].Add(new UrlExclusionMatcher(exclusion));
        }
    }
}
