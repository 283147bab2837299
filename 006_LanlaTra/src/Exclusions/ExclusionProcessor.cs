/*
 * Holds the mode strings and all-rules key shared by the exclusion processors, along with the
 * validity test and the stack matching used for code exclusions. The mode constants are compared
 * against each exclusion's Modes list, so they must equal the strings used in the settings.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    public static class ExclusionProcessor
    {
        public const string AssessMode = "assess";
        public const string ProtectMode = "defend";
        public const string AllRulesKey = "all-rules";

        /// <summary>
        /// An exclusion with a null or empty Modes list is dropped by the processors' AddExclusion
        /// before indexing.
        /// </summary>
        public static bool IsValid(RuleExclusion exc)
        {
            return exc.Modes != null && exc.Modes.Count != 0;
        }

        /// <summary>
        /// Matches when any frame contains any blacklist entry as a case-insensitive substring; for
        /// example the frame text "App.Data.Repo.Load" matches the entry "data.repo". An empty
        /// blacklist or empty stack gives false.
        /// </summary>
        public static bool MatchesCodeStack(CodeExclusion exclusion, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            IList<string> blacklist = exclusion.Blacklist;

            for (int i = 0; i < stack.Count; ++i)
            {
                // Structured frames are compared through their ToString text, so matching depends
                // on how that text is built.
                string s = stack[i].ToString();
                for (int j = 0; j < blacklist.Count; ++j)
                {
                    if (s.IndexOf(blacklist[j], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool MatchesCodeStack(CodeExclusion exclusion, string[] stack)
        {
            IList<string> blacklist = exclusion.Blacklist;

            for (int i = 0; i < stack.Length; ++i)
            {
                string s = stack[i];
                for (int j = 0; j < blacklist.Count; ++j)
                {
                    if (s.IndexOf(blacklist[j], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
