/*
 * Pairs an HTTP header with a list of parsed cookies in one record.
 */
namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules
{
    using System.Collections.Generic;

    using LanlaTra.Model;

    public record SetCookieHeader(TelrarioHttpHeader HttpHeader, List<ParsedCookie> Cookies)
    {
        /// <summary>
        /// Fields named like the parameters take the place of generated init-only properties, so
        /// both stay reassignable.
        /// </summary>
        public TelrarioHttpHeader HttpHeader = HttpHeader;

        public List<ParsedCookie> Cookies = Cookies;
    }
}
