/*
 * Indexes input exclusions for cookies, query strings, parameters, headers and bodies by mode and
 * rule ID, then answers whether a given input on a given URI is excluded. The constructor passes
 * each exclusion to AddExclusion, which files it in the assess map, the defend map or both,
 * wrapping it in a new InputExclusionMatcher per key. It then derives the per-type presence flags
 * from the finished maps. Body and query-string checks match on type and URI only, while the other
 * input types also need a name match. All lookups go through ExclusionExists, which tries the
 * all-rules bucket before the rule-specific one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using NLog;

namespace LanlaTra.Exclusions
{
    public class InputExclusionProcessor
    {
        /// <summary>
        /// There are ten flags, one per input type and mode, each set once in the constructor; all
        /// stay false when no exclusions are supplied.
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
        /// Keyed by rule ID or ExclusionProcessor.AllRulesKey; the lists hold matchers rather than
        /// raw exclusions, so the name regex is built when exclusions are loaded.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _assessDict = new Dictionary<string, List<InputExclusionMatcher>>();
        private readonly Dictionary<string, List<InputExclusionMatcher>> _defendDict = new Dictionary<string, List<InputExclusionMatcher>>();

        public InputExclusionProcessor(IList<InputExclusion> inputExclusions)
        {
            if (inputExclusions != null && inputExclusions.Count > 0)
            {
                Logging.LogVerbose(
                    () => string.Format("{0} initializing {1} exclusions", nameof(InputExclusionProcessor),
                        inputExclusions.Count));

                foreach (InputExclusion exclusion in inputExclusions)
                {
                    AddExclusion(exclusion);
                }

                // Computed after all exclusions are added. Each flag scans every bucket, so an
                // exclusion filed under several rule IDs is seen more than once but can only set
                // the flag to true.
                _hasProtectCookieExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
                _hasAssessCookieExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
                _hasProtectQuerystringExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
                _hasAssessQuerystringExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
                _hasProtectParameterExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
                _hasAssessParameterExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
                _hasProtectHeaderExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
                _hasAssessHeaderExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
                _hasProtectBodyExclusion = _defendDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
                _hasAssessBodyExclusion = _assessDict.Any(kv => kv.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
            }
        }

        #region Exclusion Presence Checks

        public bool HasBodyExclusions(ExclusionMode mode)
        {
            // Any mode other than Protect reads the assess flag.
            return mode == ExclusionMode.Protect ? _hasProtectBodyExclusion : _hasAssessBodyExclusion;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? _hasProtectQuerystringExclusion : _hasAssessQuerystringExclusion;
        }

        public bool HasCookieExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? _hasProtectCookieExclusion : _hasAssessCookieExclusion;
        }

        internal bool HasParameterExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? _hasProtectParameterExclusion : _hasAssessParameterExclusion;
        }

        /// <summary>
        /// For input exclusions targeting headers.
        /// </summary>
        public bool HasHeaderExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? _hasProtectHeaderExclusion : _hasAssessHeaderExclusion;
        }
        #endregion

        #region Request-level processing

        public bool IsQueryStringExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            // The input name is ignored, so a query-string exclusion covers the whole query string
            // for any URI its matcher accepts.
            return ExclusionExists(mode, ruleId, r => r.InputExclusion.InputType == ExclusionInputType.QUERYSTRING && r.MatchesUri(uri));
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return ExclusionExists(mode, ruleId, r => r.InputExclusion.InputType == ExclusionInputType.BODY && r.MatchesUri(uri));
        }

        #endregion

        #region Input-level Processing

        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri,
            ExclusionInputType inputType, string inputName)
        {
            // Body and query-string inputs are routed to the request-level checks, so inputName
            // has no effect for them. For other types an empty name never matches, because
            // MatchesInputName returns false for it.
            switch (inputType)
            {
                case ExclusionInputType.BODY:
                {
                    return IsBodyExclusion(mode, ruleId, uri);
                }

                case ExclusionInputType.QUERYSTRING:
                {
                    return IsQueryStringExclusion(mode, ruleId, uri);
                }
            }

            // For example, a HEADER input named "X-Token" is excluded when a header matcher's name
            // is "x-token" (a case-insensitive exact match) or "*", and its URI check accepts the
            // URI.
            return ExclusionExists(mode, ruleId,
                r => r.InputExclusion.InputType == inputType && r.MatchesInputName(inputName) && r.MatchesUri(uri));
        }

        #endregion

        #region Exclusion Search
        /// <summary>
        /// Determines whether provided parameters match any exclusion rule of any type, rule, location (uri), or name (key, line number)
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <param name="ruleId">The rule identifier.</param>
        /// <param name="matchPredicate">The match predicate.</param>
        /// <returns><see langword="true"/> if exclusion is found, otherwise <see langword="false"/>.</returns>
        private bool ExclusionExists(ExclusionMode mode, string ruleId, Predicate<InputExclusionMatcher> matchPredicate)
        {
            // The all-rules bucket is checked first because its exclusions apply whatever ruleId
            // is.
            var map = mode == ExclusionMode.Protect ? _defendDict : _assessDict;
            if (map.Count == 0)
            {
                return false;
            }

            if (map.TryGetValue(ExclusionProcessor.AllRulesKey, out List<InputExclusionMatcher> rules) &&
                rules.Exists(matchPredicate))
            {
                return true;
            }

            // ruleId is used as a dictionary key here, so a null value throws if the all-rules
            // bucket did not match.
            if (map.TryGetValue(ruleId, out rules) && rules.Exists(matchPredicate))
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Uses the same filing rules as the code processor. A listed mode with a missing or empty
        /// rule list puts the exclusion under all-rules; otherwise it goes under each listed rule,
        /// and only for modes named in Modes.
        /// </summary>
        private void AddExclusion(InputExclusion urlEx)
        {
            if (!ExclusionProcessor.IsValid(urlEx))
            {
                return;
            }

            bool ruleMatchesAssessMode = urlEx.Modes.Contains(ExclusionProcessor.AssessMode) && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            bool ruleMatchesProtectMode = urlEx.Modes.Contains(ExclusionProcessor.ProtectMode) && (urlEx.Rules == null || urlEx.Rules.Count == 0);

            if (ruleMatchesAssessMode)
            {
                UpdateExclusionMap(_assessDict, ExclusionProcessor.AllRulesKey, urlEx);
            }

            if (ruleMatchesProtectMode)
            {
                UpdateExclusionMap(_defendDict, ExclusionProcessor.AllRulesKey, urlEx);
            }

            if (urlEx.AssessmentRules != null && urlEx.Modes.Contains(ExclusionProcessor.AssessMode))
            {
                foreach (string rule in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, rule, urlEx);
                }
            }

            if (urlEx.Rules != null && urlEx.Modes.Contains(ExclusionProcessor.ProtectMode))
            {
                foreach (string rule in urlEx.Rules)
                {
                    UpdateExclusionMap(_defendDict, rule, urlEx);
                }
            }
        }

        /// <summary>
        /// A new matcher is built for each key, so an exclusion listed under three rules builds
        /// three matchers, each compiling its own name regex.
        /// </summary>
        private static void UpdateExclusionMap(Dictionary<string, List<InputExclusionMatcher>> map, string ruleId, InputExclusion exclusion)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<InputExclusionMatcher>();
            }

            map[ruleId].Add(new InputExclusionMatcher(exclusion));
        }
    }
}
