/*
 * Scores a value 4 when one of three fixed payload strings appears after the first "><" in it, and
 * 0 otherwise. Only the first marker's position is used as the search start. Signatures are tried
 * in order, and a cancellation request returns 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    public class NoAlnumSearcher : CustomSearcher
    {
        public NoAlnumSearcher() : base(XssSignatures.NoAlnumSearcher)
        {

        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var markerBegin = value.IndexOf(MarkerBeginning, StringComparison.Ordinal);
            if (markerBegin != -1)
            {
                for (var i = 0; i < Signatures.Count; i++)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return 0;
                    }
                    // The search starts at markerBegin + 1, which is the '<' of the marker, so a
                    // signature that begins with '<' can match there. Example: in "x><input …",
                    // the marker is at 1 and the search starts at 2.
                    if (value.IndexOf(Signatures[i], markerBegin + MarkerBeginning.Length - 1, StringComparison.Ordinal) != -1)
                    {
                        return 4;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// These are compared ordinally, so only exact text counts, including case and spacing.
        /// </summary>
        private static readonly List<string> Signatures = new()
        {
            "<input type=hidden value=ABC onclick=str=Function('ale'+'rt(st'+'r)');write=str root=write(1);>",
            "<input type=hidden value=ABC onclick=str=Function('a%26%2366;le'+'rt(str);');write=str; root=write(1);>",
            "<input type=hidden value=ABC onclick=str=Function('a&#'+'66;le'+'rt(str);');write=str ; root=write( (')1'));>",
        };
        private static readonly string MarkerBeginning = "><";
    }
}
