using System;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    ///     This class is a watcher that looks for the HSTS header.
    /// </summary>
    public static class HstsHeaderWatcher
    {
        private const string StrictTransportSecurity = "strict-transport-security";
        private const string MaxAgeFlag = "max-age";

        /// <summary>
        ///     Looks for the existence of HSTS header.
        /// </summary>
        /// <param name="response">The response in question.</param>
        /// <param name="findings">The list of findings.</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // ignore non-ssl connections
            if (response.IsSecureConnection == false)
            {
                return;
            }

            var seenMaxAge = false;
            // Stays empty when the header is absent or lacks max-age, and that empty value is what
            // the finding reports.
            var data = "";
            var secure = false;

            var index = 0;
            while (index < response.ResponseHeaders.Count)
            {
                var rh = response.ResponseHeaders[index];
                if (rh.Name.Equals(StrictTransportSecurity, StringComparison.OrdinalIgnoreCase))
                {
                    var headerValue = rh.Value.ToLower();

                    // Substring search after lowercasing, so "Max-Age" is found; any other text
                    // containing "max-age" also matches.
                    var maxAgeIndex = headerValue.IndexOf(MaxAgeFlag, StringComparison.Ordinal);
                    if (maxAgeIndex != -1)
                    {
                        seenMaxAge = true;
                        var equalsIndex = headerValue.IndexOf("=", maxAgeIndex, StringComparison.Ordinal);
                        if (equalsIndex == -1)
                        {
                            // "-1" marks max-age without a value so the safety check rejects it.
                            data = "-1";
                        }
                        else
                        {
                            var endIndex = headerValue.IndexOf(";", equalsIndex, StringComparison.Ordinal);
                            // For "max-age=31536000; includesubdomains" this yields "31536000";
                            // spaces around the number are kept and would pass the check.
                            data = (endIndex == -1)
                                ? headerValue.Substring(equalsIndex + 1)
                                : headerValue.Substring(equalsIndex + 1, endIndex - equalsIndex - 1);
                        }
                    }

                    secure = IsSafe(seenMaxAge, data);
                    // Only the first matching header is judged; duplicates after it are ignored.
                    break;
                }
                ++index;
            }

            if (!secure)
            {
                Logging.LogDebug(() => "SensorFinding [hsts-header-missing] found for: " + response.RequestUrl);
                var finding = ResponseAnalyzer.CreateFinding("hsts-header-missing", response);
                finding.Properties.Add("data", data);
                findings.Add(finding);
            }
        }

        /// <summary>
        ///     Determines that the header is safe based Seen max age flag and max age content.
        /// </summary>
        /// <param name="seenMaxAge">Whether the max age flag has been seen.</param>
        /// <param name="maxAge">The current setting for the max age flag.</param>
        /// <returns>True if safe, otherwise false.</returns>
        private static bool IsSafe(bool seenMaxAge, string maxAge)
        {
            // Only missing, valueless and exactly "0" are rejected; any other text, including
            // non-numeric values, passes.
            return seenMaxAge && maxAge != "-1" && maxAge != "0";
        }
    }
}
