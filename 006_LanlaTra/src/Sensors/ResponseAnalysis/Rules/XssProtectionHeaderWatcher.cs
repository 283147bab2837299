/*
 * Adds one "xxssprotection-header-disabled" finding to the caller's list when any response header
 * named X-XSS-Protection, matched case-insensitively, has a value starting with "0"; missing or
 * empty header lists yield nothing.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    /// <summary>
    /// The XSS protection header should not be disabled. When disabled, this remove a 
    /// layer of cross-site scripting protection from the browser. 
    /// </summary>
    public static class XssProtectionHeaderWatcher
    {
        private const string XSS_PROTECTION = "x-xss-protection";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            bool headerDisabled = false;
            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                TelrarioHttpHeader header = response.ResponseHeaders[i];
                // A value such as "0" or "0; mode=block" counts as disabled, while "1; mode=block"
                // does not.
                if (header.Name.Equals(XSS_PROTECTION, StringComparison.OrdinalIgnoreCase) && header.Value.StartsWith("0"))
                {
                    headerDisabled = true;
                    // Stopping at the first match keeps the result to one finding per response,
                    // even if the header repeats.
                    break;
                }
            }

            if (headerDisabled)
            {
                Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [xxssprotection-header-disabled] found for: " + response.RequestUrl);
                FindingSensors sensorFinding = ResponseAnalyzer.CreateFinding("xxssprotection-header-disabled", response);
                findings.Add(sensorFinding);
            }
        }
    }
}
