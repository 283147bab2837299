/*
 * Flags text that looks like an assignment statement. The result becomes critical when, after '+'
 * concatenation is collapsed, the value contains one of the common XSS functions.
 */
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class VariableAssignmentSearcher : CustomSearcher
    {
        private readonly Regex _assignmentPattern;
        private readonly Regex _concatRegex;

        public VariableAssignmentSearcher(RegexFactory regexFactory)
            : base("CS-VARASSIGN-1")
        {
            // The assignment must be preceded by whitespace or ';' and must end with ';' within
            // 1000 characters of the '='. So " x=1;" matches, but "x=1;" at the very start of the
            // value does not.
            _assignmentPattern = regexFactory.Create(@"[\s;][^\s;]+?\s*?=.{1,1000}?;", checkCompilation: true, compile: true);
            _concatRegex = regexFactory.Create(XssConstants.ConcatPattern, checkCompilation: false, compile: true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var match = DoesPatternMatch(_assignmentPattern, value, 0, "CS-VARASSIGN-1");
            if (match == null || !match.Success)
            {
                return (int)BinaryMatchImpact.NoMatch;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                // The assignment has already been found, so a cancellation here still reports
                // Match.
                return (int)BinaryMatchImpact.Match;
            }
            if (value.IndexOf("+", System.StringComparison.Ordinal) != -1)
            {
                value = XssConstants.ReplaceConcat(_concatRegex, value);
            }
            if (XssConstants.StringContainsCommonXssFunctions(value))
            {
                return (int)BinaryMatchImpact.MatchOrCriticalWebUsage;
            }
            return (int)BinaryMatchImpact.Match;
        }
    }
}
