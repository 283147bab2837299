namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using System;
    using System.Collections.Generic;

    using Common.Logs;
    using Common.SensorsMessages;
    using Model.Trace;

    /// <summary>
    /// The x-xss-protection header analyzer
    /// </summary>
    public static class XssProtectionHeaderWatcher
    {
        /// <summary>
        /// Checks the response to see if we are setting the x-xss-protection header to be "0"
        /// </summary>
        /// <param name="response">The response</param>
        /// <param name="findings">The findings list</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Neither a missing header list nor an empty one can hold the header, so no finding is
            // added.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // Only the first header named x-xss-protection is checked; later duplicates are
            // ignored.
            var badHeader = GetXssHeader(response.ResponseHeaders);
            if (badHeader == null)
            {
                return;
            }

            // the options are to disable (0) or to enable (1) XSS protection.
            if (badHeader.Value.StartsWith("0", StringComparison.Ordinal))
            {
                // The message is built only if debug logging evaluates the lambda.
                Logging.LogDebug(() => "SensorFinding [xxssprotection-header-disabled] found for: " + response.RequestUrl);

                var finding = ResponseAnalyzer.CreateFinding("xxssprotection-header-disabled", response);
                // The raw header value is stored so the report shows the exact setting, such as
                // "0" or "0; mode=block".
                finding.Properties.Add("data", badHeader.Value);

                findings.Add(finding);
            }
        }

        /// <summary>
        /// Gets the xssTelrarioHttpHeader if it exists.
        /// </summary>
        /// <param name="headers">The headers</param>
        /// <returns>The xssTelrarioHttpHeader</returns>
        private static TelrarioHttpHeader GetXssHeader(List<TelrarioHttpHeader> headers)
        {
            for (var i = 0; i < headers.Count; i++)
            {
                // Headers with no name are skipped so the name comparison never runs on null.
                if (string.IsNullOrEmpty(headers[i].Name))
                {
                    continue;
                }

                // Header names are case-insensitive in HTTP, so "X-XSS-Protection" also matches.
                if (headers[i].Name.Equals("x-xss-protection", StringComparison.OrdinalIgnoreCase))
                {
                    return headers[i];
                }
            }

            return null;
        }
    }
}
