using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    /// <summary>
    /// This class contains exclusion rule state based upon URLs that has been
    /// configured on the TeamServer UI. This state is generated initially and updated
    /// based upon the heartbeat configuration and exclusion retrieval response (same response).
    ///
    /// There exists two containers in this class - one for assessment and one for protection
    /// rule related exclusions. Each is a dictionary that maps rule IDs to a list of precompiled regex
    /// for exclusion purposes.
    /// </summary>
    public class UrlExclusionProcessor
    {
        private const string RULE_TO_EXCLUDE_ALL = "all-rules";

        /// <summary>
        /// This is the container used for assessment exclusion matching. It maps rule IDs to a list of precompiled regular expression objects
        /// used for excluding protection for given assessment rules.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _assessExclusionsMap;

        /// <summary>
        /// This is the container used for protection exclusion matching. It maps rule IDs to a list of precompiled regular expression objects
        /// used for excluding protection for given protection rules.
        /// </summary>
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _protectExclusionsMap;

        /// <summary>
        /// Constructs a UrlExclusionProcessor instance given a list of UrlExclusions.
        /// </summary>
        /// <param name="urlExclusions"></param>
        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions)
        {
            _assessExclusionsMap = new Dictionary<string, List<UrlExclusionMatcher>>();
            _protectExclusionsMap = new Dictionary<string, List<UrlExclusionMatcher>>();

            if (urlExclusions != null && urlExclusions.Count > 0)
            {
                Logging.LogVerbose(() => $"{nameof(UrlExclusionProcessor)} initializing {urlExclusions.Count} exclusions");

                // For every UrlExclusion in list, add its data into the state maps.
                foreach (var exclusion in urlExclusions)
                {
                    AddExclusionToExclusionMaps(exclusion);
                }

            }
        }

        /// <summary>
        /// Checks if a given dtm traffic registers a rule exclusion.
        /// </summary>
        /// <param name="mode">assess or defend</param>
        /// <param name="ruleId">The rule id check for an exclusion.</param>
        /// <param name="uri">The uri to check against.</param>
        /// <returns>true if the url and rule id is excluded for the given mode.</returns>
        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            // Any mode other than Protect reads the assess map.
            var map = mode == ExclusionMode.Protect ? _protectExclusionsMap : _assessExclusionsMap;

            // An empty map or an empty uri is never excluded, even when an all-rules entry would
            // match every uri.
            if (map.Count == 0 || string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // If the all-rules key exists then compare urls.
            if (map.TryGetValue("all-rules", out var exclusions))
            {
                if (exclusions.Exists(x => x.MatchesUri(uri)))
                {
                    return true;
                }
            }

            // A null or empty ruleId can only be excluded through all-rules.
            if (!string.IsNullOrEmpty(ruleId))
            {
                if (map.TryGetValue(ruleId, out exclusions))
                {
                    // This looks up exactly the ruleId given, so it must match the rule ids the
                    // exclusion lists.
                    return exclusions.Exists(x => x.MatchesUri(uri));
                }
            }

            return false;
        }

        /// <summary>
        /// This function adds a given exclusion object into the state variables that this class contains.
        /// It must add the exclusion as many times as needed according to the given rules in the exclusion object.
        /// </summary>
        /// <param name="exclusion"></param>
        private void AddExclusionToExclusionMaps(UrlExclusion exclusion)
        {
            // Invalid exclusions are dropped silently; nothing else records them.
            if (!ExclusionProcessor.IsValid(exclusion))
            {
                return;
            }

            //Map exclusion to 'all-rules' for assess and for protect when it lists no rules for that mode
            var forAssess = exclusion.Modes.Contains("assess");

            var assessmentRules = forAssess ? exclusion.AssessmentRules : null;
            // An exclusion for assess that lists no assess rules is filed under all-rules, so it
            // applies to every assess rule.
            var justHasURLCheck = forAssess && (assessmentRules == null || exclusion.AssessmentRules.Count == 0);

            var forProtect = exclusion.Modes.Contains("defend");
            // The same for defend: an exclusion with no protect rules applies to every protect
            // rule.
            var hasUrlOnlyCheck = forProtect && (exclusion.Rules == null || exclusion.Rules.Count == 0);
            if (justHasURLCheck)
            {
                AddExclusionToExclusionMap(_assessExclusionsMap, RULE_TO_EXCLUDE_ALL, exclusion);
            }
            if (hasUrlOnlyCheck)
            {
                AddExclusionToExclusionMap(_protectExclusionsMap, RULE_TO_EXCLUDE_ALL, exclusion);
            }

            // Assess rules are added even when Modes lacks "assess", so mode only decides the
            // all-rules entries.
            if (exclusion.AssessmentRules != null)
            {
                //Assess rules map to the _assessExclusionsMap
                foreach (var rule in exclusion.AssessmentRules)
                {
                    AddExclusionToExclusionMap(_assessExclusionsMap, rule, exclusion);
                }
            }

            // Protect rules are likewise added whatever Modes holds.
            if (exclusion.Rules != null)
            {
                //Protect rules map to the _protectExclusionsMap
                foreach (var rule in exclusion.Rules)
                {
                    AddExclusionToExclusionMap(_protectExclusionsMap, rule, exclusion);
                }
            }
        }

        /// <summary>
        /// True when some exclusion in this mode applies to every rule, though its URL patterns
        /// still decide which requests.
        /// </summary>
        public bool HasExclusionsForAllRules(ExclusionMode mode)
        {
            return (mode == ExclusionMode.Protect ? _protectExclusionsMap : _assessExclusionsMap).ContainsKey(RULE_TO_EXCLUDE_ALL);
        }

        /// <summary>
        /// Inserts a url exclusion into a map. The UrlMatcher compiles the exclusion's urls into a list of regular expressions and exchange the urls for the regexes.
        /// </summary>
        /// <param name="exclusionMap">The map to insert exclusion into. This is keyed by rule id.</param>
        /// <param name="ruleId">This rule id is used to key the map.</param>
        /// <param name="exclusion">This is the exclusion to add to the map. It is wrapped with a matcher which compiles the url patterns into a list of regular expressions for faster matching.</param>
        private static void AddExclusionToExclusionMap(
            Dictionary<string, List<UrlExclusionMatcher>> exclusionMap,
            string ruleId,
            UrlExclusion exclusion)
        {
            // Each call adds a new matcher, so one exclusion listed under several rules is
            // compiled once per rule.
            if (!exclusionMap.ContainsKey(ruleId))
            {
                exclusionMap[ruleId] = new List<UrlExclusionMatcher>();
            }

            // Use a matcher that encapsulates the given exclusion with a list of regular expressions.
            // This way preprocessing costs are amortized.
            exclusionMap[ruleId].Add(new UrlExclusionMatcher(exclusion));
        }
    }
}
