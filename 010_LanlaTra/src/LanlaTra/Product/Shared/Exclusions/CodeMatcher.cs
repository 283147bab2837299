/*
 * Decides whether a code exclusion applies to a stack trace by testing every denylist entry as a
 * substring of every frame. The two overloads share the same logic: one renders each stack element
 * with ToString, the other takes frames that are already strings.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Shared.Exclusions
{
    public static class CodeMatcher
    {
        /// <summary>
        /// Returns true if our stacktrace contains a method that matches a
        /// code exclusion.
        /// </summary>
        public static bool MatchesCodeStack(CodeExclusion exclusion,
                                            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // A null denylist means nothing can match, so the answer is false rather than an
            // exception.
            if (exclusion.Denylist is null)
            {
                return false;
            }

            for (var i = 0; i < stack.Count; i++)
            {
                var sampleMethodName = stack[i].ToString();

                for (var j = 0; j < exclusion.Denylist.Count; j++)
                {
                    // This is an ordinal, case-sensitive substring test. For example, the entry
                    // "Foo.Bar" matches the frame "My.Foo.Bar.Run()". The first hit returns at
                    // once, so entry order affects only speed.
                    if (sampleMethodName.IndexOf(exclusion.Denylist[j], System.StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }

            // An empty stack or empty denylist also ends here with false.
            return false;
        }

        /// <summary>
        /// This applies the same rule as the overload above, but the frames are used as given with
        /// no ToString call.
        /// </summary>
        public static bool MatchesCodeStack(CodeExclusion exclusion, IReadOnlyList<string> stack)
        {
            if (exclusion.Denylist is null)
            {
                return false;
            }

            for (var i = 0; i < stack.Count; i++)
            {
                var sampleMethodName = stack[i];

                for (var j = 0; j < exclusion.Denylist.Count; j++)
                {
                    if (sampleMethodName.IndexOf(exclusion.Denylist[j], System.StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
