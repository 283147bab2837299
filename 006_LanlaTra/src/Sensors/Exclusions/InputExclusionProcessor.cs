/*
 * Indexes input exclusions for assess and protect modes and answers whether a request input is
 * excluded for a rule. The constructor files each valid exclusion under the all-rules key or under
 * the rule ids it names, wrapping it in a fresh InputExclusionMatcher for each key, then derives
 * one flag per input type and mode. A query picks the lookup by mode, tries all-rules entries
 * before the rule's own entries, and tests a predicate. Querystring and body exclusions match on
 * type and URI, and the other types also match on input name. Nothing is written after
 * construction.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Exclusions {
    public class InputExclusionProcessor {
        /// <summary>
        /// Each flag is true when at least one matcher of that input type sits in that mode's
        /// lookup, under any key, without regard to URIs or names. All flags stay false when the
        /// constructor gets a null or empty list.
        /// </summary>
        private readonly bool _hasAssessCookieExclusion;
        private readonly bool _hasProtectCookieExclusion;
        private readonly bool _hasAssessQuerystringExclusion;
        private readonly bool _hasProtectQuerystringExclusion;
        private readonly bool _hasAssessParameterExclusion;
        private readonly bool _hasProtectParameterExclusion;
        private readonly bool _hasAssessHeaderExclusion;
        private readonly bool _hasProtectHeaderExclusion;
        private readonly bool _hasAssessBodyExclusion;
        private readonly bool _hasProtectBodyExclusion;

        /// <summary>
        /// Used only to prefix the verbose log line written by the constructor.
        /// </summary>
        private const string ProcessorName = nameof(InputExclusionProcessor);
        private readonly Dictionary<string, List<InputExclusionMatcher>> _assessDict = new Dictionary<string, List<InputExclusionMatcher>>();
        /// <summary>
        /// This is the protect-mode lookup: ExclusionMode.Protect selects it, and any other mode
        /// selects _assessDict.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _defendDict = new Dictionary<string, List<InputExclusionMatcher>>();

        public InputExclusionProcessor(IList<InputExclusion> inputExclusions) {
            if (inputExclusions != null && inputExclusions.Count > 0) {
                Logging.LogVerbose($"{ProcessorName} initializing {inputExclusions.Count} exclusions");
                foreach (var rule in inputExclusions) {
                    AddExclusion(rule);
                }

                // The flags are computed after every exclusion is added, so they see the finished
                // lookups. For example, one Cookie exclusion with Modes [defend] and no Rules sets
                // only _hasProtectCookieExclusion.
                _hasProtectCookieExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Cookie));
                _hasAssessCookieExclusion =  _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Cookie));
                _hasProtectQuerystringExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Querystring));
                _hasAssessQuerystringExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Querystring));
                _hasProtectParameterExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Parameter));
                _hasAssessParameterExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Parameter));
                _hasProtectHeaderExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Header));
                _hasAssessHeaderExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.Header));
                // The body flags count only BodyJson exclusions.
                _hasProtectBodyExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BodyJson));
                _hasAssessBodyExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BodyJson));

            }
        }

        /// <summary>
        /// The Has* methods return flags fixed at construction, so they cost no lookup.
        /// </summary>
        public bool HasBodyExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectBodyExclusion : _hasAssessBodyExclusion; 
        }

        public bool HasQuerystringExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectQuerystringExclusion : _hasAssessQuerystringExclusion; 
        }

        public bool HasCookieExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectCookieExclusion : _hasAssessCookieExclusion; 
        }

        internal bool HasParameterExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectParameterExclusion : _hasAssessParameterExclusion; 
        }

        public bool HasHeaderExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectHeaderExclusion : _hasAssessHeaderExclusion; 
        }

        public bool IsQueryStringExclusion(ExclusionMode mode, string ruleId, string uri) {
            return ExclusionExists(mode, ruleId, r => r.InputExclusion.InputType == ExclusionInputType.Querystring && r.MatchesUri(uri));
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri) {
            return ExclusionExists(mode, ruleId, r => r.InputExclusion.InputType == ExclusionInputType.BodyJson && r.MatchesUri(uri));
        }

        /// <summary>
        /// Body and querystring go to the URI-only checks, so inputName is ignored for them. Every
        /// other type also needs the name to match, so a null or empty name never matches.
        /// </summary>
        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName) {
            switch(inputType) {
                case ExclusionInputType.BodyJson:
                    return IsBodyExclusion(mode, ruleId, uri);
                case ExclusionInputType.Querystring:
                    return IsQueryStringExclusion(mode, ruleId, uri);
                default:
                    return ExclusionExists(mode, ruleId, r => r.InputExclusion.InputType == inputType && r.MatchesInputName(inputName) && r.MatchesUri(uri));
            }
        }

        /// <summary>
        /// All-rules entries are tried first, then entries under ruleId, and the first matcher for
        /// which the predicate holds ends the search.
        /// </summary>
        private bool ExclusionExists(ExclusionMode mode, string ruleId, System.Predicate<InputExclusionMatcher> matchPredicate) {
            var exclusionMap = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            if (exclusionMap.Count == 0) return false;

            List<InputExclusionMatcher> exclusions;
            if (exclusionMap.TryGetValue(ExclusionProcessor.AllRulesKey, out exclusions)) {
                if (exclusions.Exists(matchPredicate)) return true;
            }

            if (exclusionMap.TryGetValue(ruleId, out exclusions)) {
                if (exclusions.Exists(matchPredicate)) return true;
            }

            return false;
        }

        /// <summary>
        /// Example: Modes [defend] with Rules [sql, xss] adds two matchers to the protect lookup,
        /// one under each id. It adds none to the assess lookup, even when AssessmentRules is set,
        /// because assess is not among the modes.
        /// </summary>
        private void AddExclusion(InputExclusion urlEx) {
            if (!ExclusionProcessor.IsValid(urlEx)) {
                return;
            }
            bool forAllAssess = urlEx.Modes.Contains(ExclusionProcessor.AssessMode)
                                && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            bool forAllProtect = urlEx.Modes.Contains(ExclusionProcessor.ProtectMode)
                                 && (urlEx.Rules == null || urlEx.Rules.Count == 0);
            if (forAllAssess) {
                UpdateExclusionMap(_assessDict, ExclusionProcessor.AllRulesKey, urlEx);
            }

            if (forAllProtect) {
                UpdateExclusionMap(_defendDict, ExclusionProcessor.AllRulesKey, urlEx);
            }

            if (urlEx.AssessmentRules != null && urlEx.Modes.Contains(ExclusionProcessor.AssessMode)) {
                foreach (var ruleId in urlEx.AssessmentRules) {
                    UpdateExclusionMap(_assessDict, ruleId, urlEx);
                }
            }

            if (urlEx.Rules != null && urlEx.Modes.Contains(ExclusionProcessor.ProtectMode)) {
                foreach (var ruleId in urlEx.Rules) {
                    UpdateExclusionMap(_defendDict, ruleId, urlEx);
                }
            }
        }

        /// <summary>
        /// Builds a new matcher on every call, so an exclusion filed under several keys gets one
        /// matcher, each with its own compiled regex, per key.
        /// </summary>
        private static void UpdateExclusionMap(Dictionary<string, List<InputExclusionMatcher>> map, string ruleId, InputExclusion exclusion) {
            if (!map.ContainsKey(ruleId)) {
                map[ruleId] = new List<InputExclusionMatcher>();
            }

            map[ruleId].Add(new InputExclusionMatcher(exclusion));
        }
    }
}
