/*
 * Scores execution of a Function object built on the spot, where a parenthesised argument list is
 * followed by a call in parentheses or a template literal, as in "Function('...')()". A match
 * scores at least 2. It scores 4 when the value, with any concatenations collapsed, contains one
 * of the common functions that XssConstants recognizes.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class ImmediateFunctionExecutionSearcher : CustomSearcher
    {
        private readonly Regex xssImmediateFunctionExecutionRegex;
        private readonly Regex xssConcatRegex;

        public ImmediateFunctionExecutionSearcher(RegexFactory regexFactory)
            : base("CS-EXP-3")
        {
            xssImmediateFunctionExecutionRegex = regexFactory.Create(@"Function(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(\(.*\))(?:\s*)(?:\/\*.*\*\/)?(?:\s*)(`.*`|\(.*\))", true, true);
            xssConcatRegex = regexFactory.Create(XssConstants.ConcatPattern, false, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // The search is ordinal and case-sensitive, so lowercase "function" never reaches this
            // regex, and only the first occurrence is tried.
            int index1 = value.IndexOf("Function", StringComparison.Ordinal);
            if (index1 == -1)
            {
                return 0;
            }

            Match immediateFunctionMatch = DoesPatternMatch(xssImmediateFunctionExecutionRegex, value, index1, "ImmediateFunctionExecutionSearcher");

            if (immediateFunctionMatch == null ||
                !immediateFunctionMatch.Success ||
                cancellationToken.IsCancellationRequested)
            {
                return 0;
            }

            // 8 is the length of "Function", so only a '+' after the keyword triggers the concat
            // rewrite of the whole value.
            int index2 = value.IndexOf("+", index1 + 8, StringComparison.Ordinal);

            if (index2 != -1)
            {
                value = XssConstants.ReplaceConcat(xssConcatRegex, value);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return 2;
            }

            return XssConstants.StringContainsCommonXssFunctions(value) ? 4 : 2;
        }
    }
}
