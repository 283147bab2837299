/*
 * Reads the Content-Security-Policy value from a response, accepting the standard header name or
 * either of the two prefixed variants, compared case-insensitively; returns null when none is
 * present.
 */
using System;
using DalteNo.SensorsMessages;

namespace LanlaTra.Sensors.Utilities
{
    public static class CspHeaderUtil
    {
        private const string CSP_HEADER_KEY = "content-security-policy";
        private const string CSP_HEADER_KEY_MOZILLA = "x-content-security-policy";
        private const string CSP_HEADER_KEY_WEBKIT = "x-webkit-csp";

        public static string GetCspHeaderValue(ResponseDefinition response)
        {
            // Headers are scanned in list order, so when several CSP names appear, the first one
            // wins regardless of which name it uses.
            for (var i = 0; i < response.ResponseHeaders.Count; i++)
            {
                TelrarioHttpHeader header = response.ResponseHeaders[i];
                if (header.Name.Equals(CSP_HEADER_KEY, StringComparison.OrdinalIgnoreCase)
                    || header.Name.Equals(CSP_HEADER_KEY_MOZILLA, StringComparison.OrdinalIgnoreCase)
                    || header.Name.Equals(CSP_HEADER_KEY_WEBKIT, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value;
                }
            }

            return null;
        }
    }
}
