using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions
{
    /// <summary>
    /// Utility class that handles common operations against exclusions.
    /// </summary>
    public static class ExclusionProcessor
    {
        /// <summary>
        /// Assess mode
        /// </summary>
        public const string AssessMode = "assess";

        /// <summary>
        /// Defend mode
        /// </summary>
        public const string ProtectMode = "defend";

        /// <summary>
        /// A key that indicates that a user has chosen to exclude all rules
        /// in Team Server.
        /// </summary>
        /// <remarks>
        /// This is a server specific character sequence
        /// </remarks>
        public const string AllRulesKey = "all-rules";

        /// <summary>
        /// Checks to see if the exclusion is valid with the
        /// states that are needed to be set for an exclusion to
        /// be considered valid.
        /// </summary>
        /// <remarks>
        /// These checks for now are per web
        /// request most likely, but for the future
        /// this could be startup of the application or
        /// perhaps only in certain circumstances.
        /// </remarks>
        /// <param name="exc">The exclusion being investigated</param>
        /// <returns>True if an exclusion has all necessary states set</returns>
        public static bool IsValid(RuleExclusion exc) => exc.Modes != null && exc.Modes.Count != 0;

        /// <summary>
        /// Given a CodeExclusion and a ProtectionRuleSampleStackTraceElement list, returns true if any methods in the list match a method in the exclusion
        /// </summary>
        /// <param name="exclusion">CodeExclusion instance</param>
        /// <param name="stack">ProtectionRuleSampleStackTraceElement list</param>
        /// <returns>True if any part of the stack matches a method in the exclusion</returns>
        public static bool MatchesCodeStack(CodeExclusion exclusion, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // Any single blacklist entry found anywhere in any frame is enough, so the first hit
            // returns without scanning the rest.
            foreach(var methodCall in exclusion.Blacklist)
            {
                foreach(var entry in stack)
                {
                    // Each frame is matched through its ToString form, so a blacklist entry must
                    // appear as text inside that rendering.
                    string attackElement = entry.ToString();

                    // Ordinal substring search is case sensitive and needs no full match; for
                    // example an entry "Foo.Bar" matches a frame reading "My.Foo.Bar(x)". An empty
                    // blacklist entry matches every frame.
                    if (attackElement.IndexOf(methodCall, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }

            // Reached with an empty blacklist or an empty stack, so neither excludes anything.
            return false;
        }

        /// <summary>
        /// Given a CodeExclusion and a string[] list, returns true if any methods in the list match a method in the exclusion
        /// </summary>
        /// <param name="exclusion">CodeExclusion instance</param>
        /// <param name="stack">String array of stacktrace</param>
        /// <returns>True if any part of the stack matches a method in the exclusion</returns>
        public static bool MatchesCodeStack(CodeExclusion exclusion, string[] stack)
        {
            foreach (var methodCall in exclusion.Blacklist)
            {
                foreach (var entry in stack)
                {
                    // Same ordinal substring rule as the list overload, applied directly to the
                    // raw frame strings.
                    if (entry.IndexOf(methodCall, StringComparison.Ordinal) >= 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
