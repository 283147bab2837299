/*
 * Scores a value by looking for alert, confirm, prompt or fetch, then a statement terminator, then
 * a character the pattern accepts. A full hit returns 4 at once. If a name and a terminator were
 * found but the pattern failed, the result is 1; otherwise it is 0. A cancellation request between
 * names returns 0.
 */
using System;
using LanlaTra.Product.Protect.Rules.Evaluators;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Product.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class RedefinedFunctionSearcher : CustomSearcher
    {
        private readonly Regex _pattern;

        public RedefinedFunctionSearcher(RegexFactory regexFactory) : base(XssSignatures.RedefinedFunctionSearcher)
        {
            // The pattern is a single character class: letters, digits, underscore, backtick,
            // space or tab.
            _pattern = regexFactory.Create(@"[a-zA-Z0-9_` \t]", true, true, false);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var foundStuff = false;

            for (var fnIndex = 0; fnIndex < DetectionFunctions.Length; fnIndex++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }
                var fnString = DetectionFunctions[fnIndex];

                // Only the first occurrence of each name is examined.
                var functionLoc = value.IndexOf(fnString, StringComparison.Ordinal);
                var afterFnLoc = functionLoc + fnString.Length;

                // A name that is missing, or that is followed directly by a letter or digit (as in
                // "alerts"), is skipped. A name at the very end of the value passes this test, but
                // it then leaves an empty remainder with no terminator.
                if (functionLoc == -1 ||
                    (afterFnLoc < value.Length && char.IsLetterOrDigit(value[afterFnLoc])))
                {
                    continue;
                }

                var afterFunction = value.Substring(afterFnLoc);

                var terminatorLoc = GetIndexOfStatementTerminator(afterFunction);

                if (terminatorLoc == -1)
                {
                    continue;
                }

                // The slice starts at the terminator itself, so the pattern is tried on the
                // terminator and everything after it. Example: "alert(1);x" leaves "(1);x", the
                // terminator is at 3, the slice is ";x", and 'x' matches, so the score is 4.
                var middleSubstring = afterFunction.Substring(terminatorLoc);
                var match = DoesPatternMatch(_pattern, middleSubstring, 0, "RedefinedFunctionSearcher");

                if (match != null && match.Success)
                {
                    return 4;
                }

                // Reached only when a terminator was found but the pattern failed. The loop goes
                // on, so a later name can still score 4.
                foundStuff = true;
            }
            return foundStuff ? 1 : 0;
        }

        /// <summary>Find the first statement termination.</summary>
        /// <param name="afterFunction">The string following a test marker function. E.g. after the call to confirm()</param>
        /// <returns>The index of the first statement terminator, or -1 if there isn't one.</returns>
        private static int GetIndexOfStatementTerminator(string afterFunction)
        {
            // A null or empty remainder has no terminator, which makes the caller skip this name.
            if (string.IsNullOrEmpty(afterFunction))
            {
                return -1;
            }

            for (var i = 0; i < afterFunction.Length; i++)
            {
                var currentChar = afterFunction[i];

                for (var t = 0; t < StatementTerminators.Length; t++)
                {
                    if (StatementTerminators[t] == currentChar)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private static readonly char[] StatementTerminators = new char[] { '\r', '\n', ';' };

        private static readonly string[] DetectionFunctions = new string[]
        {
            "alert",
            "confirm",
            "prompt",
            "fetch",
        };
    }
}
