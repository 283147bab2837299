/*
 * Adds a "csp-header-missing" finding when a response has headers but
 * CspHeaderUtil.GetCspHeaderValue returns null for it.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class CspHeaderMissingWatcher
    {
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // A response with no headers at all returns early and is not reported.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // Only a null result counts as a missing policy. An empty string is passed on to the
            // insecure-policy check instead.
            if (CspHeaderUtil.GetCspHeaderValue(response) == null)
            {
                Logging.Log(LoggingLevel.debug, () => $"SensorFinding [csp-header-missing] found for: {response.RequestUrl}");
                var finding = ResponseAnalyzer.CreateFinding("csp-header-missing", response);
                findings.Add(finding);
            }
        }
    }
}
