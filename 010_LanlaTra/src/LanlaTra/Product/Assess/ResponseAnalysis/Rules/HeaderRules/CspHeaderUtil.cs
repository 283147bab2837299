using System;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public static class CspHeaderUtil
    {
        #region

        private const string CspHeader1 = "content-security-policy";
        private const string CspHeader2 = "x-content-security-policy";
        private const string CspHeader3 = "x-webkit-csp";

        /// <summary>
        /// Iterates the response headers to find the CSP header if it exists. If not found null is returned.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>the CSP header or null.</returns>
        public static string GetCspHeaderValue(ResponseDefinition response)
        {
            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                TelrarioHttpHeader header = response.ResponseHeaders[i];
                if (header.Name.Equals(CspHeader1, StringComparison.OrdinalIgnoreCase) ||
                    (header.Name.Equals(CspHeader2, StringComparison.OrdinalIgnoreCase) ||
                     header.Name.Equals(CspHeader3, StringComparison.OrdinalIgnoreCase)))
                {
                    return header.Value;
                }
            }
            
            // Returns null rather than an empty string so that a header with an empty value still
            // counts as present.
            return null;
        }
        #endregion
    }
}
