using LanlaTra.Model;
using System.Collections.Generic;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    /// <summary>
    /// Represents a Set-Cookie Http header along with the cookie structure.
    /// </summary>
    public record SetCookieHeader
    {
        /// <summary>
        /// Keeps the raw header so rules can quote its text as evidence beside the parsed cookies.
        /// </summary>
        public TelrarioHttpHeader HttpHeader;
        public List<ParsedCookie> Cookies;

        public SetCookieHeader(TelrarioHttpHeader httpHeader, List<ParsedCookie> cookies)
        {
            HttpHeader = httpHeader;
            Cookies = cookies;
        }
    }
}
