/*
 * Finds a response's Content-Security-Policy header value, accepting the standard name or either
 * of two prefixed names, with names compared without regard to case.
 */
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public static class CspHeaderUtil
    {
        private const string CspHeader1 = "content-security-policy";
        private const string CspHeader2 = "x-content-security-policy";
        private const string CspHeader3 = "x-webkit-csp";

        public static string GetCspHeaderValue(ResponseDefinition response)
        {
            // RFC specifies that the name is case in-sensitive - https://tools.ietf.org/html/rfc7230#section-3.2
            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];
                // The first matching header in response order wins, so if a response carries both
                // a prefixed and a standard header, whichever comes first is returned.
                if (header.Name.Equals(CspHeader1, System.StringComparison.OrdinalIgnoreCase) ||
                    (header.Name.Equals(CspHeader2, System.StringComparison.OrdinalIgnoreCase) ||
                     header.Name.Equals(CspHeader3, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return header.Value;
                }
            }

            // Null means no CSP header was found; a header present with an empty value returns
            // that empty string instead.
            return null;
        }
    }
}
