/*
 * Adds at most one xxssprotection-header-disabled finding per response. It does so when any
 * X-XSS-Protection header, matched by name ignoring case, has a value beginning with 0.
 */
using System;
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.ResponseAnalysis;
using LanlaTra.Model.Trace;

namespace LanlaTra.ResponseAnalysis.Rules
{
    public static class XxssProtectionHeaderWatcher
    {
        private const string XXSS_PROTECTION = "x-xss-protection";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            //
            // Check if X-XSS-Protection is 0
            //
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                // A null or empty header list ends the check with no finding.
                return;
            }

            bool header_exists = false;
            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                var header = response.ResponseHeaders[i];
                // The loop stops at the first match, so several disabling headers still give one
                // finding. For example, "0" matches, while "1; mode=block" does not.
                if (header.Name.Equals(XXSS_PROTECTION, StringComparison.OrdinalIgnoreCase) && header.Value.StartsWith("0"))
                {
                    header_exists = true;
                    break;
                }
            }

            if (header_exists)
            {
                Logging.Log(LoggingLevel.Verbose, () => "SensorFinding [xxssprotection-header-disabled] found for: " + response.RequestUrl);
                FindingSensors finding = ResponseAnalyzer.CreateFinding("xxssprotection-header-disabled", response);
                findings.Add(finding);
            }
        }
    }
}
