/*
 * Pairs one response header with the cookie name/value pairs parsed from it, which the cookie
 * watchers iterate.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class SetCookieHeader
    {
        public TelrarioHttpHeader Header { get; }
        public List<NameValuePair> Cookies { get; }
        public SetCookieHeader(TelrarioHttpHeader header)
        {
            Header = header;
            // Starts empty; a header whose list stays empty produces no cookie findings.
            Cookies = new List<NameValuePair>();
        }
    }
}
