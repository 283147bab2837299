/*
 * Reports a response that has headers but no X-Content-Type-Options header whose whole value
 * equals "nosniff", ignoring case, by adding one "xcontenttype-header-missing" finding.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;

    public static class XContentHeaderMissingWatcher
    {
        #region Fields
        private const string XContentTypeHeaderName = "x-content-type-options";
        private const string StaticString = "nosniff";
        #endregion
        
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // Keeps the value of the last X-Content-Type-Options header seen, so the finding's
            // "data" holds that non-matching value, such as "none", or stays empty when the header
            // is absent.
            var value = string.Empty;
            var foundXContentHeader = false;

            // search for X-Content-Type-Options header
            for (var index = 0; index < response.ResponseHeaders.Count; index++)
            {
                TelrarioHttpHeader header = response.ResponseHeaders[index];
                if (!header.Name.Equals(XContentTypeHeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                value = header.Value;
                // The value must equal "nosniff" apart from case; any other text, including extra
                // tokens, fails, and the loop moves on because a later header of the same name may
                // still match.
                if (!value.Equals(StaticString, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foundXContentHeader = true;
                if (foundXContentHeader)
                {
                    break;
                }
            }

            if (foundXContentHeader)
            {
                return;
            }

            Logging.LogDebug(() => "SensorFinding [xcontenttype-header-missing] found for: " + response.RequestUrl);
            FindingSensors finding = ResponseAnalyzer.CreateFinding("xcontenttype-header-missing", response);
            finding.Properties.Add("data", value);
            findings.Add(finding);
        }
    }
}
