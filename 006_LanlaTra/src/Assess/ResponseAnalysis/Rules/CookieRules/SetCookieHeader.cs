/*
 * Pairs a raw Set-Cookie header, which rules use as finding evidence, with the cookies parsed from
 * it; the parser builds one only when that list is non-empty.
 */
using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public record SetCookieHeader
    {
        public TelrarioHttpHeader HttpHeader;
        public List<ParsedCookie> Cookies;

        public SetCookieHeader(TelrarioHttpHeader httpHeader, List<ParsedCookie> cookies)
        {
            HttpHeader = httpHeader;
            Cookies = cookies;
        }
    }
}
