using System;
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Custom XSS searchers for XSS that does not require any alphanumeric characters, instead
    /// uses array values to achieve code execution.
    /// </summary>
    public class NoAlnumSearcher : CustomSearcher
    {
        private static readonly List<string> Signatures = new List<string>
        {
            "+[]",
            "![]",
            "+!+",
        };

        private static readonly string MarkerBeginning = "[][(!";

        /// <summary>
        /// Construct this custom searcher.
        /// </summary>
        public NoAlnumSearcher()
            : base("CS-NOALNUM-1")
        {
        }

        /// <summary>
        /// This attack does not require any alphanumeric characters, instead uses array values to achieve
        /// code execution. It is detected when one of its signatures follows the marker.
        /// </summary>
        /// <param name="value">Input to be validated.</param>
        /// <param name="cancellationToken">Brake glass in case of timeout.</param>
        /// <returns>Returns impact of 4 indicating an attack if found, 0 otherwise.</returns>
        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            // Everything hinges on the first occurrence of the marker.
            int markerIndex = value.IndexOf(MarkerBeginning, StringComparison.OrdinalIgnoreCase);
            if (markerIndex == -1)
            {
                return 0;
            }

            for (int i = 0; i < Signatures.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return 0;
                }
                // Signatures count only after the marker ends. With the marker at 0, the search
                // starts at 5.
                if (value.IndexOf(Signatures[i], markerIndex + MarkerBeginning.Length, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return 4;
                }
            }

            return 0;
        }
    }
}
