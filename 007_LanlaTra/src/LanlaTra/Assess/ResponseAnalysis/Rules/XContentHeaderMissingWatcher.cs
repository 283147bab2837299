/*
 * Reports a response without an X-Content-Type-Options header whose value is nosniff. Names and
 * values are compared without regard to case, and the first nosniff header ends the scan.
 * Otherwise one finding is added, carrying the last seen value of that header, or an empty string
 * when there was none.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class XContentHeaderMissingWatcher
    {
        private const string XContentTypeOptionsHeader = "x-content-type-options";
        private const string NoSniffValue = "nosniff";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // A response with no headers at all, null or empty, is skipped rather than reported.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count <= 0)
            {
                return;
            }
            
            bool hasHeader = false;
            TelrarioHttpHeader header;
            var value = string.Empty;
            for (var j = 0; j < response.ResponseHeaders.Count; j++)
            {
                header = response.ResponseHeaders[j];
                if (!header.Name.Equals(XContentTypeOptionsHeader, StringComparison.OrdinalIgnoreCase)) continue;
                
                value = header.Value;
                // The whole value must equal nosniff, so "nosniff, other" leads to a finding with
                // that text as its data.
                if (value.Equals(NoSniffValue, StringComparison.OrdinalIgnoreCase))
                {
                    hasHeader = true;
                    break;
                }
            }

            if (hasHeader) return;
            Logging.LogDebug(() => $"SensorFinding [xcontenttype-header-missing] found for: {response.RequestUrl}");
            var finding = ResponseAnalyzer.CreateFinding("xcontenttype-header-missing", response);
            finding.Properties.Add("data", value);
            findings.Add(finding);
        }
    }
}
