/*
 * Reports an HTTPS response whose Strict-Transport-Security header is absent or lacks a usable
 * max-age. Only the first header whose name matches, ignoring case, is read. Its value is
 * lower-cased, and the text between the '=' after "max-age" and the next ';' (or the end) is
 * taken. The "hsts-header-missing" finding is added whenever isValid stays false, which includes
 * the case where there is no such header at all.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class HstsHeaderWatcher
    {
        private const string STS = "strict-transport-security";

        private const string MAX_AGE_FLAG = "max-age";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // A response with no headers returns here without a finding, even on a secure
            // connection.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // need an SSL/TLS connection for the header to be relevant
            if (!response.IsSecureConnection)
            {
                return;
            }

            var seenMaxAge = false;
            var maxAge = "";
            // This stays false unless a matching header is found and passes IsSafe.
            bool isValid = false;

            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];
                if (header.Name.Equals(STS, System.StringComparison.OrdinalIgnoreCase))
                {
                    // We have a header at this point, now run check if it's normal/secure
                    var stsValue = header.Value.ToLower(); // eg HTTP/1.1 => max-age=31536000
                    // This finds the first "max-age" anywhere in the value, not only at the start
                    // of a directive.
                    var indexMaxAge = stsValue.IndexOf(MAX_AGE_FLAG, System.StringComparison.Ordinal);
                    if (indexMaxAge != -1)
                    {
                        seenMaxAge = true;
                        var indexValue = stsValue.IndexOf("=", indexMaxAge, System.StringComparison.Ordinal);
                        if (indexValue != -1)
                        {
                            var end = stsValue.IndexOf(";", indexValue, System.StringComparison.Ordinal);
                            if (end != -1)
                            {
                                // we have an end
                                end = end - indexValue - 1;
                                // The value after the shift is a length. For "max-age=31536000;
                                // includesubdomains", '=' is at 7 and ';' at 16, so the length is
                                // 16-7-1 = 8 and Substring(8, 8) gives "31536000".
                                maxAge = stsValue.Substring(indexValue + 1, end);
                            }
                            else
                            {
                                // grab whole string
                                maxAge = stsValue.Substring(indexValue + 1);
                            }
                        }
                        else
                        {
                            // this is an OWASP test - sets invalid directive
                            maxAge = "-1";
                        }
                    }

                    isValid = IsSafe(seenMaxAge, maxAge);
                    // Later headers with the same name are never examined.
                    break;
                }
            }

            if (!isValid)
            {
                Logging.Log(LoggingLevel.debug, () => $"SensorFinding [hsts-header-missing] found for: {response.RequestUrl}");
                var finding = ResponseAnalyzer.CreateFinding("hsts-header-missing", response);
                findings.Add(finding);
            }
        }

        private static bool IsSafe(bool seenMaxAge, string maxAge)
        {
            // maxAge is compared as text and never parsed, so only the exact strings "-1" and "0"
            // fail once max-age has been seen.
            return seenMaxAge && (maxAge != "-1" && maxAge != "0");
        }
    }
}
