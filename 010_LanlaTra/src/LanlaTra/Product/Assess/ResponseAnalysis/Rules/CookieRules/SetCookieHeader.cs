/*
 * Pairs a raw Set-Cookie header with the cookies parsed from it, so cookie rules can report names
 * and raw evidence together.
 */
using System.Collections.Generic;

using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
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
