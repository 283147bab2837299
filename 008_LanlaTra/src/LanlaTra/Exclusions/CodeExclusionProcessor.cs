/*
 * Answers whether a rule finding should be suppressed because of where in the code it happened.
 * The constructor files each valid exclusion into an assess map and a protect map, keyed by rule
 * id or by the literal "all-rules". After that, the maps are only read. IsCodeExclusion picks a
 * map by mode and checks the "all-rules" list first, then the list for the given rule id. The
 * stack comparison itself is done by ExclusionProcessor.MatchesCodeStack.
 */
namespace LanlaTra.Exclusions
{
    using System.Collections.Generic;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using DalteNo.TeamServerMessages.AppCreate;

    public class CodeExclusionProcessor
    {
        /// <summary>
        /// Set once in the constructor from the map sizes. They stay correct because AddExclusion
        /// is private and is called only from the constructor.
        /// </summary>
        private readonly bool _hasProtectExclusions;
        private readonly bool _hasAssessExclusions;

        /// <summary>
        /// Keys are rule ids or "all-rules". Each list holds exclusions in the order they were
        /// added, and one exclusion may appear under several keys.
        /// </summary>
        private readonly Dictionary<string, List<CodeExclusion>> _assessDict = new Dictionary<string, List<CodeExclusion>>();
        private readonly Dictionary<string, List<CodeExclusion>> _protectDict = new Dictionary<string, List<CodeExclusion>>();

        /// <summary>
        /// A null or empty list leaves both maps empty, so every later IsCodeExclusion call returns
        /// false.
        /// </summary>
        public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions)
        {
            if( codeExclusions != null && codeExclusions.Count > 0)
            {
                foreach (CodeExclusion codeEx in codeExclusions)
                {
                    AddExclusion(codeEx);
                }
            }

            _hasProtectExclusions = _protectDict.Count > 0;
            _hasAssessExclusions = _assessDict.Count > 0;
        }

        /// <summary>
        /// Returns true as soon as any exclusion in the "all-rules" list or in the ruleId list
        /// matches the stack. Otherwise it returns false.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            Dictionary<string, List<CodeExclusion>> exclusionMap;

            switch (mode)
            {
                case ExclusionMode.DEFEND:
                    exclusionMap = _protectDict;
                    break;
                case ExclusionMode.ASSESS:
                    exclusionMap = _assessDict;
                    break;
                // Modes other than DEFEND and ASSESS are never treated as excluded.
                default:
                    return false;
            }

            if (exclusionMap.Count == 0)
            {
                return false;
            }
            // A null or empty stack has no frames to match, so it is reported as not excluded.
            if (stack == null || stack.Count == 0)
            {
                return false;
            }

            // check for an "all-rule" exclusion and the match
            if (exclusionMap.TryGetValue("all-rules", out var exclusionList))
            {
                if (exclusionList.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
                {
                    return true;
                }
            }

            // check for a rule id and the match
            if (exclusionMap.TryGetValue(ruleId, out exclusionList))
            {
                if (exclusionList.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
                {
                    return true;
                }
            }

            // not found
            return false;
        }

        /// <summary>
        /// Same lookup for a stack given as strings. Unlike the other overload, a null or empty
        /// stack is not rejected here and is passed on to MatchesCodeStack.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack)
        {
            Dictionary<string, List<CodeExclusion>> exclusionMap;

            switch (mode)
            {
                case ExclusionMode.DEFEND:
                    exclusionMap = _protectDict;
                    break;
                case ExclusionMode.ASSESS:
                    exclusionMap = _assessDict;
                    break;
                default:
                    return false;
            }

            if (exclusionMap.Count == 0)
            {
                return false;
            }

            // check for an "all-rule" exclusion and the match
            if (exclusionMap.TryGetValue("all-rules", out var exclusionList))
            {
                if (exclusionList.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
                {
                    return true;
                }
            }

            // check for a rule id and the match
            if (exclusionMap.TryGetValue(ruleId, out exclusionList))
            {
                if (exclusionList.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack)))
                {
                    return true;
                }
            }

            // not found
            return false;
        }

        /// <summary>
        /// Example: Modes {"assess","defend"}, AssessmentRules empty, Rules {"rule-a"} is filed
        /// under _assessDict["all-rules"] and _protectDict["rule-a"].
        /// </summary>
        private void AddExclusion(CodeExclusion codeEx)
        {
            // Exclusions that fail IsValid are dropped without any message.
            if (!ExclusionProcessor.IsValid(codeEx))
            {
                return;
            }

            // modes
            bool isAssessMode = codeEx.Modes.Contains("assess");
            // A missing or empty assessment rule list means the exclusion covers every assess
            // rule.
            bool isAssessAllRules = isAssessMode
                             && (codeEx.AssessmentRules == null || codeEx.AssessmentRules.Count == 0);

            bool isDefendMode = codeEx.Modes.Contains("defend");
            bool isProtectAllRules = isDefendMode
                              && (codeEx.Rules == null || codeEx.Rules.Count == 0);

            // binding each exclusion information to a rule and adding it to a map
            // applies to all rules
            if (isAssessAllRules)
            {
                UpdateExclusionMap(_assessDict, "all-rules", codeEx);
            }

            if (isProtectAllRules)
            {
                UpdateExclusionMap(_protectDict, "all-rules", codeEx);
            }

            // apply to specific assess rules
            if (codeEx.AssessmentRules != null && isAssessMode)
            {
                foreach (string ruleId in codeEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, codeEx);
                }
            }

            // apply to specific protect rules
            if (codeEx.Rules != null && isDefendMode)
            {
                foreach (string ruleId in codeEx.Rules)
                {
                    UpdateExclusionMap(_protectDict, ruleId, codeEx);
                }
            }
        }

        /// <summary>
        /// Any mode other than DEFEND gets the assess flag, including modes that IsCodeExclusion
        /// always answers false for.
        /// </summary>
        public bool HasExclusions(ExclusionMode mode)
        {
            if (mode == ExclusionMode.DEFEND)
            {
                return _hasProtectExclusions;
            }
            return _hasAssessExclusions;
        }

        /// <summary>
        /// Creates the list on first use of a key. A rule id listed twice adds the same exclusion
        /// twice, which is harmless to Exists.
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
