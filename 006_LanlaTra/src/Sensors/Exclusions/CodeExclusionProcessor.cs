/*
 * Indexes code exclusions into two lookups, one for assess and one for protect, and answers
 * whether a stack trace is excluded for a given rule. The constructor files each valid exclusion
 * under the shared all-rules key when it names no rules for a mode, or under each rule id it
 * names. The lookups and the has-exclusions flags are written only during construction. A query
 * picks the lookup by mode and succeeds when any frame of the stack contains any blacklist string
 * of an exclusion stored under the all-rules key or under the rule id.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions {
    public class CodeExclusionProcessor {
        /// <summary>
        /// A list may hold duplicates: an exclusion that names the same rule id twice is added
        /// twice, which only repeats work inside Exists.
        /// </summary>
        private readonly Dictionary<string, List<CodeExclusion>> _assessDict = new Dictionary<string, List<CodeExclusion>>();
        private readonly Dictionary<string, List<CodeExclusion>> _protectDict = new Dictionary<string, List<CodeExclusion>>();
        /// <summary>
        /// Both flags are computed once, after every exclusion has been indexed, so a list holding
        /// only invalid exclusions leaves both false.
        /// </summary>
        private readonly bool _hasProtectExclusions;
        private readonly bool _hasAssessExclusions;

        public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions) {
            if (codeExclusions != null && codeExclusions.Count > 0) {
                foreach (CodeExclusion rule in codeExclusions) {
                    AddExclusion(rule);
                }
            }
            _hasProtectExclusions = _protectDict.Count > 0;
            _hasAssessExclusions = _assessDict.Count > 0;
        }

        /// <summary>
        /// Exclusions for all rules are checked before rule-specific ones, and either match returns
        /// true. Any mode other than Protect reads the assess lookup.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack) {
            var exclusionMap = mode == ExclusionMode.Protect ? _protectDict : _assessDict;
            if (exclusionMap.Count == 0) return false;

            List<CodeExclusion> exclusions;
            if (exclusionMap.TryGetValue(ExclusionProcessor.AllRulesKey, out exclusions)) {
                if (exclusions.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack))) return true;
            }

            // A null ruleId reaches this call only when the lookup is non-empty and no all-rules
            // exclusion matched, and Dictionary.TryGetValue then throws ArgumentNullException.
            if (exclusionMap.TryGetValue(ruleId, out exclusions)) {
                if (exclusions.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack))) return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same lookup order as the overload above, for stacks already rendered as
        /// strings.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack) {
            var exclusionMap = mode == ExclusionMode.Protect ? _protectDict : _assessDict;
            if (exclusionMap.Count == 0) return false;

            List<CodeExclusion> exclusions;
            if (exclusionMap.TryGetValue(ExclusionProcessor.AllRulesKey, out exclusions)) {
                if (exclusions.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack))) return true;
            }

            if (exclusionMap.TryGetValue(ruleId, out exclusions)) {
                if (exclusions.Exists(r => ExclusionProcessor.MatchesCodeStack(r, stack))) return true;
            }

            return false;
        }

        private void AddExclusion(CodeExclusion codeEx) {
            // An exclusion with no modes is dropped and never reaches either lookup.
            if (!ExclusionProcessor.IsValid(codeEx)) {
                return;
            }

            // Example: Modes [assess, defend] with AssessmentRules [r1] and no Rules files the
            // exclusion under r1 in the assess lookup and under the all-rules key in the protect
            // lookup. An empty rule list counts the same as a null one.
            bool forAllAssess = codeEx.Modes.Contains(ExclusionProcessor.AssessMode)
                && (codeEx.AssessmentRules == null || codeEx.AssessmentRules.Count == 0);
            bool forAllProtect = codeEx.Modes.Contains(ExclusionProcessor.ProtectMode)
                && (codeEx.Rules == null || codeEx.Rules.Count == 0);
            if (forAllAssess) {
                UpdateExclusionMap(_assessDict, ExclusionProcessor.AllRulesKey, codeEx);
            }

            if (forAllProtect) {
                UpdateExclusionMap(_protectDict, ExclusionProcessor.AllRulesKey, codeEx);
            }

            // Rule ids are added only for a mode the exclusion lists.
            if (codeEx.AssessmentRules != null && codeEx.Modes.Contains(ExclusionProcessor.AssessMode)) {
                foreach (String ruleId in codeEx.AssessmentRules) {
                    UpdateExclusionMap(_assessDict, ruleId, codeEx);
                }
            }

            if (codeEx.Rules != null && codeEx.Modes.Contains(ExclusionProcessor.ProtectMode)) {
                foreach (String ruleId in codeEx.Rules) {
                    UpdateExclusionMap(_protectDict, ruleId, codeEx);
                }
            }
        }

        public bool HasExclusions(ExclusionMode mode) {
            return mode == ExclusionMode.Protect ? _hasProtectExclusions : _hasAssessExclusions;
        }

        /// <summary>
        /// Creates the list on first use of a key, so every key present holds at least one
        /// exclusion.
        /// </summary>
        private static void UpdateExclusionMap(Dictionary<string, List<CodeExclusion>> map, string ruleId, CodeExclusion exclusion) {
            if (!map.ContainsKey(ruleId)) {
                map[ruleId] = new List<CodeExclusion>();
            }
            map[ruleId].Add(exclusion);
        }

    }
}
