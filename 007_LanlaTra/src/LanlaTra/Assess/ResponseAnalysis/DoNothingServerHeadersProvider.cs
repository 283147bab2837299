using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis
{
    /// <summary>
    /// Used by NET Framework
    /// </summary>
    public class DoNothingServerHeadersProvider : IServerHeadersProvider
    {
        // returns this empty list through GetServerHeaders and prevents further processing down the line
        private static readonly List<TelrarioHttpHeader> _emptyHeaderList = new List<TelrarioHttpHeader>();

        /// <summary>
        /// Always reports that no server header disables clickjacking protection.
        /// </summary>
        public bool IsClickJackingDisabledByServerHeader => false;

        public List<TelrarioHttpHeader> GetServerHeaders()
        {
            // The same shared list is returned on every call, so adding to it would affect all
            // callers.
            return _emptyHeaderList;
        }
    }
}
