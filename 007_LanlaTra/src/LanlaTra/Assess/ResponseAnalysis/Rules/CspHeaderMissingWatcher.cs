using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// This class is a watcher that looks for missing CSP headers.
    /// </summary>
    public static class CspHeaderMissingWatcher
    {
        /// <summary>
        /// Looks for a missing content security policy header and reports that finding.
        /// </summary>
        /// <param name="response">The response in question.</param>
        /// <param name="findings">The list of findings.</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Responses without any headers are skipped rather than reported.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            if (CspHeaderUtil.GetCspHeaderValue(response) == null)
            {
                Logging.LogDebug(() => "SensorFinding [csp-header-missing] found for: " + response.RequestUrl);
                FindingSensors finding = ResponseAnalyzer.CreateFinding("csp-header-missing", response);
                // An empty data property keeps the finding shape consistent with the
                // insecure-policy rule.
                finding.Properties.Add("data", string.Empty);
                findings.Add(finding);
            }
        }
    }
}
