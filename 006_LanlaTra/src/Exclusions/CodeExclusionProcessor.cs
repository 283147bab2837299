/*
 * Indexes code exclusions by mode and rule ID, then answers whether a stack trace hits one of
 * them. The constructor passes each exclusion to AddExclusion, which files it in the assess map,
 * the protect map or both. It is filed either under the shared all-rules key or under each rule ID
 * it lists. The maps are not changed after construction, so the presence flags set at its end stay
 * accurate. IsCodeExclusion picks a map by mode and tests the all-rules bucket before the bucket
 * for the given rule ID, with ExclusionProcessor.MatchesCodeStack comparing the frames.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    public class CodeExclusionProcessor
    {
        /// <summary>
        /// Computed once from the finished protect map, so HasExclusions answers without touching
        /// the dictionaries.
        /// </summary>
        private readonly bool _hasProtectExclusions;
        private readonly bool _hasAssessExclusions;
        /// <summary>
        /// Both maps key on a rule ID or on ExclusionProcessor.AllRulesKey; one exclusion can sit
        /// in several lists of either map.
        /// </summary>
        private readonly Dictionary<string, List<CodeExclusion>> _assessDict = new Dictionary<string, List<CodeExclusion>>();
        private readonly Dictionary<string, List<CodeExclusion>> _protectDict = new Dictionary<string, List<CodeExclusion>>();

        public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions)
        {
            if (codeExclusions != null && codeExclusions.Count > 0)
            {
                foreach (CodeExclusion exclusion in codeExclusions)
                {
                    AddExclusion(exclusion);
                }
            }

            // Set after every exclusion is filed; a null or empty input list, or one whose entries
            // all fail validation, leaves both flags false.
            _hasProtectExclusions = _protectDict.Count > 0;
            _hasAssessExclusions = _assessDict.Count > 0;
        }

        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Any mode other than Protect falls through to the assess map.
            var map = mode == ExclusionMode.Protect ? _protectDict : _assessDict;

            if (map.Count == 0)
            {
                return false;
            }

            if (stack == null || stack.Count == 0)
            {
                return false;
            }

            // Exclusions without a rule list apply to every rule, so they are checked first; a
            // match here returns before ruleId is used.
            if (map.TryGetValue(ExclusionProcessor.AllRulesKey, out List<CodeExclusion> rules) &&
                rules.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
            {
                return true;
            }

            // ruleId reaches Dictionary.TryGetValue here, which throws on a null key, so callers
            // must pass a non-null ID unless an all-rules exclusion already matched.
            if (map.TryGetValue(ruleId, out rules) &&
                rules.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same lookup order as the list overload but compares raw frame strings, and it
        /// has no empty-stack shortcut, so an empty array simply matches nothing.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
        {
            var map = mode == ExclusionMode.Protect ? _protectDict : _assessDict;

            if (map.Count == 0)
            {
                return false;
            }

            if (map.TryGetValue(ExclusionProcessor.AllRulesKey, out List<CodeExclusion> rules) && rules.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
            {
                return true;
            }

            if (map.TryGetValue(ruleId, out rules) && rules.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
            {
                return true;
            }

            return false;
        }

        private void AddExclusion(CodeExclusion codeEx)
        {
            if (!ExclusionProcessor.IsValid(codeEx))
            {
                return;
            }

            // A missing or empty rule list for a listed mode means the exclusion covers all rules
            // in that mode. For example, Modes {"assess","defend"}, AssessmentRules null and Rules
            // {"r1"} put it under all-rules in the assess map and under "r1" in the protect map.
            bool ruleMatchesAssessMode = codeEx.Modes.Contains(ExclusionProcessor.AssessMode) && (codeEx.AssessmentRules == null || codeEx.AssessmentRules.Count == 0);
            bool ruleMatchesProtectMode = codeEx.Modes.Contains(ExclusionProcessor.ProtectMode) && (codeEx.Rules == null || codeEx.Rules.Count == 0);

            if (ruleMatchesAssessMode)
            {
                UpdateExclusionMap(_assessDict, ExclusionProcessor.AllRulesKey, codeEx);
            }

            if (ruleMatchesProtectMode)
            {
                UpdateExclusionMap(_protectDict, ExclusionProcessor.AllRulesKey, codeEx);
            }

            // Rule lists are indexed only for a mode the exclusion lists.
            if (codeEx.AssessmentRules != null && codeEx.Modes.Contains(ExclusionProcessor.AssessMode))
            {
                foreach (string rule in codeEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, rule, codeEx);
                }
            }

            if (codeEx.Rules != null && codeEx.Modes.Contains(ExclusionProcessor.ProtectMode))
            {
                foreach (string rule in codeEx.Rules)
                {
                    UpdateExclusionMap(_protectDict, rule, codeEx);
                }
            }
        }

        public bool HasExclusions(ExclusionMode mode)
        {
            return mode == ExclusionMode.Protect ? _hasProtectExclusions : _hasAssessExclusions;
        }

        /// <summary>
        /// Creates the bucket on first use; adding the same exclusion twice under one key stores it
        /// twice.
        /// </summary>
        private static void UpdateExclusionMap(Dictionary<string, List<CodeExclusion>> map, string ruleId, CodeExclusion exclusion)
        {
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<CodeExclusion>();
            }

            map[ruleId].Add(exclusion);
        }
    }
}
