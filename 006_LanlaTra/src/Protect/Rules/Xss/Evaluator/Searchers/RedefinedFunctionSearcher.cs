using LanlaTra.Protect.Rules.Evaluators;
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searcher/scorer that checks for common XSS vectors being redefined. 
    /// </summary>
    public class RedefinedFunctionSearcher : CustomSearcher
    {
        private static readonly char[] StatementTerminators = new char[] { '\r', '\n', ';' };
        private static readonly string[] DetectionFunctions = new string[] { "alert", "confirm", "prompt", "eval" };
        private readonly Regex _pattern;

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        /// <param name="regexFactory">Factory for creating regex with global timeouts.</param>
        public RedefinedFunctionSearcher(RegexFactory regexFactory)
            : base("CS-REDEF-1")
        {
            _pattern = regexFactory.Create(@"[a-zA-Z0-9_]+(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(`.*`|\(.*\))", true, true);
        }

        /// <summary>
        /// Validates that the value contains a redefined 'alert', 'confirm', 'prompt' or 'eval'.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, or 0 or 1 for variations.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            int result = 0;
            for (int funcIdx = 0; funcIdx < DetectionFunctions.Length; funcIdx++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }

                string function = DetectionFunctions[funcIdx];
                // Only the first occurrence of each function name is examined.
                int funcIndex = value.IndexOf(function, StringComparison.OrdinalIgnoreCase);
                if (funcIndex == -1)
                {
                    continue;
                }

                int afterFuncIdx = funcIndex + function.Length;

                // Avoid something like 'alerting (' matching 'alert'
                if (afterFuncIdx < value.Length && char.IsLetterOrDigit(value[afterFuncIdx]))
                {
                    continue;
                }

                string afterFunction = value.Substring(afterFuncIdx);
                int statementTerminatorIndex = GetIndexOfStatementTerminator(afterFunction);
                if (statementTerminatorIndex == -1)
                {
                    continue;
                }

                // The remainder starts at the terminator itself, so the pattern must find a call
                // somewhere after it.
                string results = afterFunction.Substring(statementTerminatorIndex);
                Match match = DoesPatternMatch(_pattern, results, 0, nameof(RedefinedFunctionSearcher));
                if (match != null && match.Success)
                {
                    return 4;
                }

                // A name followed by a terminator but no later call scores 1. That 1 stands unless
                // a later function scores 4.
                result = 1;
            }
            return result;
        }

        private static int GetIndexOfStatementTerminator(string afterFunction)
        {
            // An empty remainder means the name ended the value, so there is no terminator.
            if (string.IsNullOrEmpty(afterFunction))
            {
                return -1;
            }

            for (int i = 0; i < afterFunction.Length; i++)
            {
                char ch = afterFunction[i];
                for (int j = 0; j < StatementTerminators.Length; j++)
                {
                    if (StatementTerminators[j] == ch)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
    }
}
