using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// Pairs one Set-Cookie header with the cookies parsed from it; the list starts empty and
    /// callers fill it.
    /// </summary>
    public class SetCookieHeader
    {
        /// <summary>
        /// The set-cookie header
        /// </summary>
        public TelrarioHttpHeader Header { get; }

        /// <summary>
        /// A list of cookies within the set-cookie header
        /// </summary>
        public List<NameValuePair> Cookies { get; }

        public SetCookieHeader(TelrarioHttpHeader header)
        {
            Header = header;
            // Never null, so the rules can iterate without a null check.
            Cookies = new List<NameValuePair>();
        }
    }
}
