/*
 * Supplies server headers that contribute nothing: it returns one shared, static empty list and
 * reports that no server header disables clickjacking.
 */
using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public class DoNothingServerHeadersProvider : IServerHeadersProvider
    {
        private static readonly List<TelrarioHttpHeader> _emptyHeaderList = new List<TelrarioHttpHeader>();

        public List<TelrarioHttpHeader> GetServerHeaders()
        {
            return _emptyHeaderList;
        }

        public bool IsClickJackingDisabledByServerHeader => false;
    }
}
