/*
 * Holds the mode strings and the all-rules key shared by the exclusion processors, plus the
 * validity check and the stack matching used for code exclusions.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions {
    public static class ExclusionProcessor {
        public const string AssessMode = "assess";
        public const string ProtectMode = "defend";
        public const string AllRulesKey = "all-rules";

        /// <summary>
        /// An exclusion whose mode list is null or empty counts as invalid, and the processors skip
        /// it.
        /// </summary>
        public static bool IsValid(RuleExclusion exc) {
            return exc.Modes != null && exc.Modes.Count > 0;
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive substring search: blacklist entry "Foo.Bar" matches
        /// frame "at Foo.Bar.Run()" but not "at foo.bar.Run()". It returns on the first hit, and an
        /// empty stack or blacklist gives false.
        /// </summary>
        public static bool MatchesCodeStack(CodeExclusion exclusion, List<ProtectionRuleSampleStackTraceElement> stack) {
            var blackList = exclusion.Blacklist;
            for(int i = 0; i < stack.Count; ++i) {
                var trace = stack[i].ToString();
                for(int j = 0; j < blackList.Count; ++j) {
                    if (trace.IndexOf(blackList[j], StringComparison.Ordinal) >= 0) return true;
                }
            }
            return false;
        }

        public static bool MatchesCodeStack(CodeExclusion exclusion, string[] stack) {
            var blackList = exclusion.Blacklist;
            for(int i = 0; i < stack.Length; ++i) {
                var trace = stack[i];
                for(int j = 0; j < blackList.Count; ++j) {
                    if (trace.IndexOf(blackList[j], StringComparison.Ordinal) >= 0) return true;
                }
            }
            return false;
        }
    }
}
