using System;
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class LocationSetSearcher : CustomSearcher
    {
        private readonly Regex xssLocationSetRegex;
        private readonly Regex xssConcatRegex;

        public LocationSetSearcher(RegexFactory regexFactory)
            : base("CS-LOC-1")
        {
            xssLocationSetRegex = regexFactory.Create(@"location(?:\s*)(?:\/\*.*\*\/)?(?:\s*)=.*", true, true);
            xssConcatRegex = regexFactory.Create(XssConstants.ConcatPattern, false, true);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {

            // The step of 8 is the length of "location", but every path in the body returns, so
            // only the first occurrence is examined.
            for (int num = value.IndexOf("location", StringComparison.Ordinal); num != -1; num = value.IndexOf("location", num + 8, StringComparison.Ordinal))
            {
                Match locationSetCheckMatch = DoesPatternMatch(xssLocationSetRegex, value, num, "LocationSetSearcher");

                if (locationSetCheckMatch == null ||
                    !locationSetCheckMatch.Success)
                {
                    return 0;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return 1;
                }
                if (value.IndexOf("+", num + 8, StringComparison.Ordinal) == -1)
                {
                    return 1;
                }

                // This search starts at position 0 rather than at the match, so concatenation
                // anywhere in the value counts.
                Match xssConcatMatch = DoesPatternMatch(xssConcatRegex, value, 0, "LocationSetSearcher-XssConcat");
                if (xssConcatMatch == null ||
                    !xssConcatMatch.Success)
                {
                    return 1;
                }

                return 4;
            }

            return 0;
        }
    }
}
