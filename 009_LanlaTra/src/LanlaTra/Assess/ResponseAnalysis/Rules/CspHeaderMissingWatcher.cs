/*
 * Reports a response that has headers but for which CspHeaderUtil.GetCspHeaderValue returns null,
 * adding one "csp-header-missing" finding with an empty "data" property to the caller's list.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using LanlaTra.Sensors.Utilities;
    using System.Collections.Generic;

    public static class CspHeaderMissingWatcher
    {
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            
            // A response with no headers at all is skipped, so it never yields this finding even
            // though it also has no CSP header.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }
            
            if (CspHeaderUtil.GetCspHeaderValue(response) != null)
            {
                return;
            }

            Logging.LogDebug(() => "SensorFinding [csp-header-missing] found for: " + response.RequestUrl);
            FindingSensors finding = ResponseAnalyzer.CreateFinding("csp-header-missing", response);
            finding.Properties.Add("data", string.Empty);
            findings.Add(finding);
        }
    }
}
