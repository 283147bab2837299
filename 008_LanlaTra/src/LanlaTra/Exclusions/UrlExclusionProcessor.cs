using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;
using ILogger = NLog.ILogger;

namespace LanlaTra.Exclusions {

    /// <summary>
    /// Keeps separate maps for assess and defend, keyed by rule id, where "all-rules" holds
    /// exclusions that list no rules for that mode.
    /// </summary>
    public class UrlExclusionProcessor {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("UrlExclusionProcessor");
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _assessDict = new Dictionary<string, List<UrlExclusionMatcher>>();
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _defendDict = new Dictionary<string, List<UrlExclusionMatcher>>();

        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions) {
            if (urlExclusions != null && urlExclusions.Count > 0) {
                Logger.Trace(() => $"Initializing {urlExclusions.Count} exclusions");

                foreach (var urlExclusion in urlExclusions) {
                    // setup lookup map on the rule key that points to a list of URL path lists
                    AddExclusion(urlExclusion);
                }
            }
        }

        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri) {
            // Any mode other than Protect reads the assess map.
            var exclusionsMap = (mode == ExclusionMode.Protect) ? _defendDict : _assessDict;
            
            // An empty uri is never excluded, even by all-rules entries.
            if (exclusionsMap.Count == 0 || string.IsNullOrEmpty(uri)) {
                // because there are no urls to match against
                return false;
            }

            // handle exclusions for all-rules
            if (exclusionsMap.TryGetValue("all-rules", out var allPaths)) {
                // All-rules entries are tried before rule-specific ones; the first matching entry
                // wins.
                foreach (var path in allPaths) {
                    if (path.MatchesUri(uri)) {
                        return true;
                    }
                }
            }

            // handle exclusions for a specific ruleId
            if (!string.IsNullOrEmpty(ruleId) && exclusionsMap.TryGetValue(ruleId, out var rulePaths)) {
                // Only reached for a non-empty ruleId; otherwise only all-rules entries apply.
                foreach (var path in rulePaths) {
                    if (path.MatchesUri(uri)) {
                        return true;
                    }
                }
            }

            // this uri didn't match any of the exclusions
            return false;
        }

        /// <summary>
        /// Exclusions failing validation are skipped and never reach either map.
        /// </summary>
        private void AddExclusion(UrlExclusion urlEx) {
            // only add urlEx if it is valid
            if (ExclusionProcessor.IsValid(urlEx)) {
                // look for url exclusions in assess mode
                var hasAssessMode = urlEx.Modes.Contains("assess");
                // if rules property is null or empty, this exclusion applies to all rules
                bool appliesToAllAssessRules = hasAssessMode && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);

                // look for url exclusions in defend mode
                var hasDefendMode = urlEx.Modes.Contains("defend");
                // if rules property is null or empty, this exclusion applies to all rules
                bool appliesToAllDefendRules = hasDefendMode && (urlEx.Rules == null || urlEx.Rules.Count == 0);

                if (appliesToAllAssessRules) {
                    UpdateExclusionMap(_assessDict, "all-rules", urlEx);
                }

                if (appliesToAllDefendRules) {
                    UpdateExclusionMap(_defendDict, "all-rules", urlEx);
                }

                if (urlEx.AssessmentRules != null) {
                    foreach (var ruleId in urlEx.AssessmentRules) {
                        UpdateExclusionMap(_assessDict, ruleId, urlEx);
                    }
                }

                if (urlEx.Rules != null) {
                    foreach (var ruleId in urlEx.Rules) {
                        UpdateExclusionMap(_defendDict, ruleId, urlEx);
                    }
                }
            }
        }

        public bool HasExclusionsForAllRules(ExclusionMode mode) {
            var exclusionMap = (mode == ExclusionMode.Protect) ? _defendDict : _assessDict;
            // True whenever an all-rules entry exists, even if none of its matchers can match.
            return exclusionMap.ContainsKey("all-rules");
            
        }

        private static void UpdateExclusionMap(Dictionary<string, List<UrlExclusionMatcher>> map, string ruleId, UrlExclusion exclusion) {
            if (!map.ContainsKey(ruleId)) {
                map[ruleId] = new List<UrlExclusionMatcher>();
            }

            // Every call builds a new matcher, so an exclusion listing three rules compiles its
            // patterns three times.
            map[ruleId].Add(new UrlExclusionMatcher(exclusion));
        }

    }

}
