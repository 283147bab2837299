/*
 * Scores a value by first requiring a regex match: a run of whitespace, slash, backslash or quote,
 * then a run of name-like characters, then "=/". Without that match the score is 0. With it,
 * common XSS function names raise the score to 4, and otherwise it is 1. A cancellation request
 * after the match returns 1.
 */
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.Xss.Evaluator;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class VariableAssignmentSearcher : CustomSearcher
    {
        private readonly Regex _pattern;
        private readonly Regex _concatPattern;

        public VariableAssignmentSearcher(RegexFactory regexFactory) : base(XssSignatures.VariableAssignmentSearcher)
        {
            _pattern = regexFactory.Create(@"[\s\\\/'""]+[\w\-\s'""<“”‘’\(\)&\/\.:;\[\]#,]+=/", true, true, false);
            _concatPattern = regexFactory.Create(XssConstants.ConcatPattern, false, true, false);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var match = DoesPatternMatch(_pattern, value, 0, "VariableAssignmentSearcher");

            if (match == null || !match.Success)
            {
                return 0;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return 1;
            }
            // The value is rewritten through ReplaceConcat only when "</script" appears. The
            // function check that follows then runs on the rewritten value.
            if (value.IndexOf("</script", System.StringComparison.Ordinal) != -1)
            {
                value = XssConstants.ReplaceConcat(_concatPattern, value);
            }
            if (XssConstants.StringContainsCommonXssFunctions(value))
            {
                return 4;
            }
            return 1;
        }
    }
}
