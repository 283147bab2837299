/*
 * Server headers provider that reports no server headers and never flags clickjacking as disabled,
 * returning one shared static empty list on every call.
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
