/*
 * Null-object header provider that returns the same shared empty list on every call and never
 * reports clickjacking as disabled by a server header.
 */
using LanlaTra.Model;
using System.Collections.Generic;

namespace LanlaTra.Assess.ResponseAnalysis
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
