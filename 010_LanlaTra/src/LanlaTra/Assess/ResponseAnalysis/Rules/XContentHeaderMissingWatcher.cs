/*
 * Raises an "xcontenttype-header-missing" finding when no x-content-type-options header in the
 * response carries nosniff. The header name is matched case-insensitively, and the first nosniff
 * match ends the scan.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class XContentHeaderMissingWatcher
    {
        private const string XContentTypeOptionsHeader = "x-content-type-options";
        private const string NoSniffValue = "nosniff";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            //exit sensor for null or empty response headers
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                // A response with no headers at all raises no finding, unlike one whose headers
                // simply lack this one.
                return;
            }

            // Holds the value of the last matching header seen, so the finding shows what was sent
            // instead; it stays empty when the header is absent.
            var valueOfHeader = string.Empty;
            var foundNoSniff = false;

            for (var i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var responseHeader = response.ResponseHeaders[i];
                if (!responseHeader.Name.Equals(XContentTypeOptionsHeader, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                valueOfHeader = responseHeader.Value;
                // The whole value must equal nosniff, ignoring case: "NoSniff" passes, while
                // "nosniff, x" leads to a finding.
                if (valueOfHeader.Equals(NoSniffValue, StringComparison.OrdinalIgnoreCase))
                {
                    //found a match for nosniff value
                    foundNoSniff = true;
                    break;
                }
            }

            //raise a finding if we don't find the nosniff value
            if (foundNoSniff)
            {
                return;
            }

            //add a evidence and build associated finding
            Logging.LogDebug(() => $"SensorFinding [xcontenttype-header-missing] found for: {response.RequestUrl}");
            var finding = ResponseAnalyzer.CreateFinding("xcontenttype-header-missing", response);
            finding.Properties.Add("data", valueOfHeader);
            findings.Add(finding);
        }
    }
}
