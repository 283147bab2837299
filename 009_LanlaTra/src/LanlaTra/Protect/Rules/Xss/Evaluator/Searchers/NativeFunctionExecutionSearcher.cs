/*
 * Flags a value when one of the names in XssConstants.CommonFunctions is followed by what looks
 * like a call, with either a parenthesized or a backtick-quoted argument. A compiled regex finds
 * candidate spots cheaply. Each candidate's remaining text is then handed to FunctionCallFactory,
 * and its LooksLikeValidArgumentExpression makes the final decision. A regex timeout or a
 * cancellation yields NoMatch.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Logs;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// A searcher which determines if a value has native JavaScript functions or expressions with any invocation operator.
    /// </summary>
    public class NativeFunctionExecutionSearcher : CustomSearcher
    {
        private readonly Regex functionCallRegex;
        private readonly FunctionCallFactory functionCallFactory;

        public NativeFunctionExecutionSearcher(RegexFactory regexFactory)
            : base("CS-EXP-2")
        {
            functionCallFactory = new FunctionCallFactory(regexFactory);
            // We skip checking if the word just ends with this .*? because it can slow down the search considerably.
            var functionCallPattern = $@"({string.Join("|", XssConstants.CommonFunctions.Select(Regex.Escape).ToArray())})(?:\s*)(?:\/\*.*\*\/)?(?:\s*)((`.*`)|(\(.*\)))";
            functionCallRegex = regexFactory.Create(functionCallPattern, checkCompilation: true, compile: true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var matches = TryMatch(value);
            if (matches == null || matches.Count == 0)
            {
                return (int)BinaryMatchImpact.NoMatch;
            }

            // The first candidate whose tail parses as a valid argument expression settles the
            // result. If none does, every match is tried before NoMatch is returned.
            for (var i = 0; i < matches.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return (int)BinaryMatchImpact.NoMatch;
                }

                var match = matches[i];
                // The tail starts at the function name and keeps everything after it, so the
                // factory sees the full call text and not only the regex match.
                var tail = value.Substring(match.Index);
                var functionCall = functionCallFactory.Create(tail);
                if (functionCall.LooksLikeValidArgumentExpression())
                {
                    return (int)BinaryMatchImpact.MatchOrCriticalWebUsage;
                }
            }

            return (int)BinaryMatchImpact.NoMatch;
        }

        private MatchCollection TryMatch(string value)
        {
            try
            {
                var matches = functionCallRegex.Matches(value);
                // Reading Count runs the whole match here, so a timeout is caught below.
                _ = matches.Count;
                return matches;
            }
            catch (RegexMatchTimeoutException)
            {
                // The message builder is passed as a method group rather than a built string.
                // Returning null afterwards makes ImpactOf report NoMatch.
                Logging.LogDebug(GetRegexTimedOutErrorMessage);
            }
            return null;
        }

        private string GetRegexTimedOutErrorMessage()
        {
            var patternName = nameof(NativeFunctionExecutionSearcher);
            return $"Pattern '{patternName}' took longer than {functionCallRegex.MatchTimeout.TotalMilliseconds}ms to execute." +
                "and was cancelled to protect the client application. This may cause a false-negative.";
        }
    }
}
