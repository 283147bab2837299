/*
 * Flags JavaScript written without letters or digits by looking for the opening "[][(!" and then
 * for any of a few bracket-and-operator fragments after it, all with ordinal comparison.
 */
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class NoAlnumSearcher : CustomSearcher
    {
        public NoAlnumSearcher()
            : base("CS-NOALNUM-1")
        {
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // Only the first occurrence of the header is considered, and the body fragments must
            // start after its end. Example: in "[][(![]+[])" the header ends at index 5 and "+[]"
            // is found at 7, so the value is a critical match.
            var indexOfStart = value.IndexOf(noAlnumHeader, System.StringComparison.Ordinal);
            if (indexOfStart != -1)
            {
                for (var i = 0; i < noAlnumBody.Count; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return (int)BinaryMatchImpact.NoMatch;
                    }

                    if (value.IndexOf(noAlnumBody[i], indexOfStart + noAlnumHeader.Length, System.StringComparison.Ordinal) != -1)
                    {
                        return (int)BinaryMatchImpact.MatchOrCriticalWebUsage;
                    }
                }
            }
            return (int)BinaryMatchImpact.NoMatch;
        }

        private static readonly List<string> noAlnumBody = new List<string>
        {
            "+[]", // Number: +[] = 0
            "![]", // Boolean: ![] = false
            "+!+"
        };

        private static readonly string noAlnumHeader = "[][(!";
    }
}
