/*
 * Builds lookup tables of code exclusions once, at construction, and then answers whether a rule
 * hit with a given call stack should be excluded. The constructor passes each exclusion to
 * ProcessCodeExclusion, which files it in an attack table for mode "defend" and an assessment
 * table for mode "assess". In each table the exclusion goes under the key "all-rules" or under
 * each rule id it names. IsCodeExclusion picks a table by mode, tries the "all-rules" list before
 * the rule's own list, and leaves stack matching to ExclusionProcessor.MatchesCodeStack.
 * HasExclusions reads two flags that are cached once construction finishes.
 */
namespace LanlaTra.Sensors.Exclusions
{

    using System.Collections.Generic;
    using DalteNo.TeamServerMessages;
    using LanlaTra;

    public class CodeExclusionProcessor
    {
        /// <summary>
        /// Set only in the constructor; later changes to the tables would not update it.
        /// </summary>
        private bool AssessmentHasCodeExclusions;

        private bool AttackHasCodeExclusions;

        /// <summary>
        /// Keys are rule ids or "all-rules". One exclusion object can sit under several keys and in
        /// both tables.
        /// </summary>
        private Dictionary<string, List<CodeExclusion>> assessmentCodeExclusions = new Dictionary<string, List<CodeExclusion>>();

        private Dictionary<string, List<CodeExclusion>> attackerCodeExclusions = new Dictionary<string, List<CodeExclusion>>();

        public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions)
        {
            if (codeExclusions != null)
            {
                if (codeExclusions.Count > 0)
                {
                    foreach (var codeExclusion in codeExclusions)
                    {
                        this.ProcessCodeExclusion(codeExclusion);
                    }
                }
            }

            // Runs after every exclusion is filed, so a null or empty input, or one with only
            // invalid exclusions, leaves both flags false.
            this.AttackHasCodeExclusions = this.attackerCodeExclusions.Count > 0;
            this.AssessmentHasCodeExclusions = this.assessmentCodeExclusions.Count > 0;
        }

        /// <summary>
        /// Returns true when any exclusion filed under "all-rules" or under ruleId in the chosen
        /// table matches the stack. Every mode other than Attack uses the assessment table.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            Dictionary<string, List<CodeExclusion>> codeExclusions;
            switch (mode)
            {
                case ExclusionMode.Attack:
                    codeExclusions = this.attackerCodeExclusions;
                    break;
                default:
                    codeExclusions = this.assessmentCodeExclusions;
                    break;
            }

            if (codeExclusions.Count == 0)
            {
                return false;
            }

            // A null or empty stack is never treated as excluded.
            if (stack == null || stack.Count == 0)
            {
                return false;
            }

            // Check all rules first
            if (codeExclusions.TryGetValue("all-rules", out var allRules))
            {
                if (allRules.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
                {
                    return true;
                }
            }

            // This is reached only when no "all-rules" entry matched. A rule absent from the table
            // yields false.
            if (codeExclusions.TryGetValue(ruleId, out var exclusions))
            {
                if (exclusions.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup over a string-array stack. This overload has no null or empty stack check of
        /// its own, so that case is left to MatchesCodeStack.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
        {
            Dictionary<string, List<CodeExclusion>> codeExclusions;
            switch (mode)
            {
                case ExclusionMode.Attack:
                    codeExclusions = this.attackerCodeExclusions;
                    break;
                default:
                    codeExclusions = this.assessmentCodeExclusions;
                    break;
            }

            if (codeExclusions.Count == 0)
            {
                return false;
            }

            // Check all rules first
            if (codeExclusions.TryGetValue("all-rules", out var allRules))
            {
                if (allRules.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
                {
                    return true;
                }
            }

            if (codeExclusions.TryGetValue(ruleId, out var exclusions))
            {
                if (exclusions.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Invalid exclusions are dropped here before they reach either table.
        /// </summary>
        private void ProcessCodeExclusion(CodeExclusion codeExclusion)
        {
            if (!ExclusionProcessor.IsValid(codeExclusion))
            {
                return;
            }

            // Example: Modes {"assess","defend"}, AssessmentRules empty, and Rules
            // {"sql-injection"}. This files the exclusion under assessment "all-rules" and under
            // attack "sql-injection".
            bool inAssessment = codeExclusion.Modes.Contains("assess");

            // A null or empty rule list means the exclusion covers every rule in that mode.
            var allAssessment = inAssessment && (codeExclusion.AssessmentRules == null || codeExclusion.AssessmentRules.Count == 0);

            bool inAttack = codeExclusion.Modes.Contains("defend");
            var allAttack = false;

            if (inAttack)
            {
                allAttack = codeExclusion.Rules == null || codeExclusion.Rules.Count == 0;
            }

            if (allAssessment)
            {
                AddCodeExclusion(this.assessmentCodeExclusions, "all-rules", codeExclusion);
            }

            if (allAttack)
            {
                AddCodeExclusion(this.attackerCodeExclusions, "all-rules", codeExclusion);
            }

            // If  assessment
            if (codeExclusion.AssessmentRules != null && inAssessment)
            {
                foreach (var rule in codeExclusion.AssessmentRules)
                {
                    AddCodeExclusion(this.assessmentCodeExclusions, rule, codeExclusion);
                }
            }

            // If attack
            if (codeExclusion.Rules != null && inAttack)
            {
                foreach (var rule in codeExclusion.Rules)
                {
                    AddCodeExclusion(this.attackerCodeExclusions, rule, codeExclusion);
                }
            }
        }

        /// <summary>
        /// Every mode other than Assessment reads the attack flag.
        /// </summary>
        public bool HasExclusions(ExclusionMode mode)
        {
            if (mode != ExclusionMode.Assessment)
            {
                return this.AttackHasCodeExclusions;
            }

            return this.AssessmentHasCodeExclusions;
        }

        /// <summary>
        /// Creates the list on first use of a key. A rule id listed twice adds the same exclusion
        /// twice.
        /// </summary>
        private static void AddCodeExclusion(Dictionary<string, List<CodeExclusion>> dictionary, string key, CodeExclusion codeExclusion)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary[key] = new List<CodeExclusion>();
            }

            dictionary[key].Add(codeExclusion);
        }
    }
}
