using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class FunctionDefinitionSearcher : CustomSearcher
    {
        private readonly Regex xssFunctionDefinitionRegex;

        public FunctionDefinitionSearcher(RegexFactory regexFactory)
            : base("CS-EXP-1")
        {
            xssFunctionDefinitionRegex = regexFactory.Create(@"function(?:\s*)(?:\/\*.*\*\/)?(?:\s*)\(.*\).*\{.*\}", true, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // The search is ordinal and case-sensitive, and the body returns on every path, so
            // only the regex run from the first "function" occurrence decides the score.
            for (var index = value.IndexOf("function", System.StringComparison.Ordinal); index != -1; index = value.IndexOf("function", index + 1, System.StringComparison.Ordinal))
            {
                var xssFunctionDefinitionCheckMatch = DoesPatternMatch(xssFunctionDefinitionRegex, value, index, "FunctionDefinitionSearcher");

                if (xssFunctionDefinitionCheckMatch == null ||
                    !xssFunctionDefinitionCheckMatch.Success)
                {
                    return 0;
                }

                return 4;
            }

            return 0;
        }
    }
}
