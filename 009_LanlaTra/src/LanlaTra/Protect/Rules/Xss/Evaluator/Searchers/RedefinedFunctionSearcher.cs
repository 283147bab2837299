/*
 * Flags values where alert, confirm, prompt or eval is followed, after a line break or ';', by
 * something shaped like a function call. For each name only the first ordinal occurrence is
 * examined, and it is skipped when a letter or digit follows it. The call regex then runs on the
 * text from the first terminator onwards. A name with a terminator but no later call gives Match
 * rather than the critical result.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class RedefinedFunctionSearcher : CustomSearcher
    {
        private readonly Regex _callPattern;

        public RedefinedFunctionSearcher(RegexFactory regexFactory)
            : base("CS-REDEF-1")
        {
            _callPattern = regexFactory.Create(@"[a-zA-Z0-9_]+(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(`.*`|\(.*\))", checkCompilation: true, compile: true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var result = (int)BinaryMatchImpact.NoMatch;
            for (var i = 0; i < _reserved.Length; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return (int)BinaryMatchImpact.NoMatch;
                }

                var s = _reserved[i];
                var firstIndex = value.IndexOf(s, StringComparison.Ordinal);
                if (firstIndex == -1)
                {
                    continue;
                }

                var nextIndex = firstIndex + s.Length;
                // Rejects longer identifiers such as "evaluate" or "alerts".
                if (nextIndex < value.Length && Char.IsLetterOrDigit(value[nextIndex]))
                {
                    continue;
                }

                var tail = IndexOfTerminator(value.Substring(nextIndex));
                if (tail == -1)
                {
                    continue;
                }

                // Example: for "alert=1;x()" the text after "alert" is "=1;x()" and the terminator
                // sits at offset 2. The regex finds "x()" in ";x()", so the result is critical.
                var toTest = value.Substring(nextIndex + tail);
                var match = DoesPatternMatch(_callPattern, toTest, 0, nameof(RedefinedFunctionSearcher));
                if (match != null && match.Success)
                {
                    return (int)BinaryMatchImpact.MatchOrCriticalWebUsage;
                }
                result = (int)BinaryMatchImpact.Match;
            }
            return result;
        }

        private static int IndexOfTerminator(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }
            return value.IndexOfAny(_terminatedParenthesis);
        }

        private static readonly char[] _terminatedParenthesis = { '\r', '\n', ';' };
        private static readonly string[] _reserved = { "alert", "confirm", "prompt", "eval" };
    }
}
