/*
 * Sorts input exclusions into two lookup tables, one for assess mode and one for defend (Protect)
 * mode. Each table is keyed by rule id, or by "all-rules" for exclusions that list no rules. The
 * constructor files every valid exclusion through Init. It then precomputes one flag per input
 * type and mode, so callers can cheaply ask whether any cookie, querystring, parameter, header or
 * body exclusion exists. Every Is* query goes through FindInputExclusion, which picks the table
 * for the mode, checks the "all-rules" list before the rule's own list, and tests each matcher
 * with a predicate built from input type, input name and URI. Only the constructor fills the
 * tables and sets the flags.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Exclusions
{
    public class InputExclusionProcessor
    {
        /// <summary>
        /// Assess-mode table: each key is a rule id or "all-rules", and each value holds one
        /// matcher per exclusion filed under that key. An exclusion naming several rules gets a
        /// separate matcher under each rule.
        /// </summary>
        private readonly Dictionary<string, List<InputExclusionMatcher>> _assessInputExclusions;
        private readonly Dictionary<string, List<InputExclusionMatcher>> _defendInputExclusions;
        /// <summary>
        /// These flags are set only in the constructor and stay false when the input list is null
        /// or empty.
        /// </summary>
        private readonly bool hasAssessCookieExclusions;
        private readonly bool hasDefendCookieExclusions;
        private readonly bool hasAssessQuerystringExclusions;
        private readonly bool hasDefendQuerystringExclusions;
        private readonly bool hasAssessParameterExclusions;
        private readonly bool hasDefendParameterExclusions;
        private readonly bool hasAssessHeaderExclusions;
        private readonly bool hasDefendHeaderExclusions;
        private readonly bool hasAssessBodyExclusions;
        private readonly bool hasDefendBodyExclusions;

        public InputExclusionProcessor(IList<InputExclusion> inputExclusions)
        {
            _assessInputExclusions = new Dictionary<string, List<InputExclusionMatcher>>();
            _defendInputExclusions = new Dictionary<string, List<InputExclusionMatcher>>();

            // A null or empty list leaves both tables empty and every flag false, so every Has*
            // and Is* call then returns false.
            if (inputExclusions != null && inputExclusions.Count > 0)
            {
                // log verbose since this can return a very long list
                Logging.LogVerbose(() => $"{nameof(InputExclusionProcessor)} initializing {inputExclusions.Count} exclusions");

                foreach (var exclusion in inputExclusions)
                {
                    Init(exclusion);
                }

                // The flags are computed only after every exclusion has been filed, so they cover
                // the whole table, including entries under "all-rules" as well as per-rule keys.
                hasAssessCookieExclusions =
                    _assessInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
                hasDefendCookieExclusions =
                    _defendInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.COOKIE));
                hasAssessQuerystringExclusions =
                    _assessInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
                hasDefendQuerystringExclusions =
                    _defendInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.QUERYSTRING));
                hasAssessParameterExclusions =
                    _assessInputExclusions.Any(_ => _.Value.Exists(i =>i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
                hasDefendParameterExclusions =
                    _defendInputExclusions.Any(_ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.PARAMETER));
                hasAssessHeaderExclusions =
                    _assessInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
                hasDefendHeaderExclusions =
                    _defendInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.HEADER));
                hasAssessBodyExclusions =
                    _assessInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
                hasDefendBodyExclusions =
                    _defendInputExclusions.Any(
                        _ => _.Value.Exists(i => i.InputExclusion.InputType == ExclusionInputType.BODY));
            }
        }

        /// <summary>
        /// Any mode other than Protect reads the assess flag, matching the default branch in
        /// FindInputExclusion.
        /// </summary>
        public bool HasBodyExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? hasDefendBodyExclusions : hasAssessBodyExclusions;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? hasDefendQuerystringExclusions : hasAssessQuerystringExclusions;
        }

        public bool HasCookieExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? hasDefendCookieExclusions : hasAssessCookieExclusions;
        }

        internal bool HasParameterExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? hasDefendParameterExclusions : hasAssessParameterExclusions;
        }

        public bool HasHeaderExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? hasDefendHeaderExclusions : hasAssessHeaderExclusions;
        }

        /// <summary>
        /// Querystring exclusions match on type and URI only, with no input name, so one exclusion
        /// covers the whole querystring of matching URIs.
        /// </summary>
        public bool IsQueryStringExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return FindInputExclusion(mode, ruleId,
                _ => _.InputExclusion.InputType == ExclusionInputType.QUERYSTRING && _.MatchesUri(uri));
        }

        /// <summary>
        /// Like querystring exclusions, body exclusions ignore input names and match on type and
        /// URI alone.
        /// </summary>
        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return
                FindInputExclusion(mode, ruleId, _ => _.InputExclusion.InputType == ExclusionInputType.BODY && _.MatchesUri(uri));
        }

        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName)
        {
            // BODY and QUERYSTRING ignore inputName. Every other type must match on input type,
            // input name and URI together.
            switch (inputType)
            {
                case ExclusionInputType.BODY:
                    return IsBodyExclusion(mode, ruleId, uri);
                case ExclusionInputType.QUERYSTRING:
                    return IsQueryStringExclusion(mode, ruleId, uri);
                default:
                    return FindInputExclusion(mode, ruleId,
                        i =>
                        (i.InputExclusion.InputType == inputType && i.MatchesInputName(inputName)
                          && i.MatchesUri(uri)));
            }
        }

        /// <summary>
        /// Returns true as soon as any matcher in the chosen list satisfies the predicate. The mode
        /// only selects the table, with every non-Protect mode falling back to assess.
        /// </summary>
        private bool FindInputExclusion(ExclusionMode mode, string ruleId, System.Predicate<InputExclusionMatcher> match)
        {
            Dictionary<string, List<InputExclusionMatcher>> inputExclusionDictionary;
            switch (mode)
            {
                case ExclusionMode.Protect:
                    inputExclusionDictionary = _defendInputExclusions;
                    break;
                default:
                    inputExclusionDictionary = _assessInputExclusions;
                    break;
            }

            // An empty table for this mode means nothing can match, so both dictionary lookups are
            // skipped.
            if (inputExclusionDictionary.Count <= 0)
            {
                return false;
            }

            // check all rules first
            if (inputExclusionDictionary.TryGetValue("all-rules", out var inputExclusionList)
                &&
                inputExclusionList.Exists(match))
            {
                return true;
            }

            // if not exists, check for by rule
            if (inputExclusionDictionary.TryGetValue(ruleId, out inputExclusionList) &&
                inputExclusionList.Exists(match))
            {
                // A ruleId lookup happens only when no "all-rules" matcher matched.
                // Dictionary.TryGetValue throws ArgumentNullException for a null key, so a null
                // ruleId can return true only through "all-rules".
                return true;
            }

            return false;
        }

        /// <summary>
        /// Exclusions that ExclusionProcessor.IsValid rejects are dropped without logging, so they
        /// never reach either table.
        /// </summary>
        private void Init(InputExclusion inputExclusion)
        {
            if (!ExclusionProcessor.IsValid(inputExclusion))
            {
                return;
            }

            // Example: Modes holds "assess" and "defend", AssessmentRules is empty, and Rules
            // holds "r1". The exclusion is filed under "all-rules" in the assess table and under
            // "r1" in the defend table.
            var applyAssessment = inputExclusion.Modes.Contains("assess");
            // An enabled mode with a null or empty rule list means the exclusion applies to every
            // rule in that mode.
            var clearAssessment = applyAssessment
                                  && (inputExclusion.AssessmentRules == null ||
                                      inputExclusion.AssessmentRules.Count == 0);
            var applyDefend = inputExclusion.Modes.Contains("defend");
            var clearDefend = applyDefend && (inputExclusion.Rules == null || inputExclusion.Rules.Count == 0);

            // The "all-rules" filing and the per-rule loops below cannot both add the same
            // exclusion for one mode. An empty list files it under "all-rules" and the loop adds
            // nothing, while a non-empty list skips "all-rules".
            if (clearAssessment)
            {
                Init(_assessInputExclusions, "all-rules", inputExclusion);
            }

            if (clearDefend)
            {
                Init(_defendInputExclusions, "all-rules", inputExclusion);
            }

            // Rule lists are read only when Modes contains the matching "assess" or "defend",
            // so an exclusion naming rules is filed under those rules only for enabled modes.
            if (applyAssessment && inputExclusion.AssessmentRules != null)
            {
                // A rule id that appears twice in the list adds two matchers under the same key.
                // FindInputExclusion only uses Exists, so a duplicate does not change any result.
                foreach (var rule in inputExclusion.AssessmentRules)
                {
                    Init(_assessInputExclusions, rule, inputExclusion);
                }
            }

            if (applyDefend && inputExclusion.Rules != null)
            {
                foreach (var rule in inputExclusion.Rules)
                {
                    Init(_defendInputExclusions, rule, inputExclusion);
                }
            }
        }

        /// <summary>
        /// Creates the list the first time a key is used. Each call wraps the exclusion in a new
        /// InputExclusionMatcher, so one exclusion filed under several keys gets a separate matcher
        /// object under each.
        /// </summary>
        private static void Init(Dictionary<string, List<InputExclusionMatcher>> dictionary, string key,
            InputExclusion inputExclusion)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary[key] = new List<InputExclusionMatcher>();
            }

            dictionary[key].Add(new InputExclusionMatcher(inputExclusion));
        }
    }
}
