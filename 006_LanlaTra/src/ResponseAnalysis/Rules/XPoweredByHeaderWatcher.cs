/*
 * Scans a response's headers for an X-Powered-By header and, on the first match, logs an event and
 * adds one "x-powered-by-header" finding to the caller's list. The _reported flag belongs to the
 * instance, so each watcher reports at most once across all the responses it checks.
 */
using System.Collections.Generic;
using LanlaTra.ResponseAnalysis.Rules;

namespace LanlaTra.ResponseAnalysis.Rules
{
    public class XPoweredByHeaderWatcher
    {
        private const string HEADER = "x-powered-by";

        /// <summary>
        /// Set on the first match and never cleared, so every later call returns early.
        /// </summary>
        private bool _reported;
        
        public void CheckResponse(LanlaTra.Model.ResponseDefinition response,
                                  List<LanlaTra.Model.Trace.FindingSensors> findings)
        {
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }
            
            if (_reported)
            {
                return;
            }

            for (int i = 0; i < response.ResponseHeaders.Count; i++)
            {
                // Header names compare case-insensitively, so "X-Powered-By" matches too.
                if (response.ResponseHeaders[i].Name.Equals(HEADER, System.StringComparison.OrdinalIgnoreCase))
                {
                    _reported = true;
                    
                    DalteNo.Logs.Logging.Log(
                        DalteNo.Utilities.LoggingLevel.EVENT,
                        () =>
                        {
                            return "SensorFinding [x-powered-by-header] found for: " + response.RequestUrl;
                        });
                    
                    var finding = LanlaTra.Sensors.ResponseAnalysis.ResponseAnalyzer.CreateFinding("x-powered-by-header", response);

                    findings.Add(finding);
                    // Returning after the first match means duplicate headers still yield one
                    // finding.
                    return;
                }
            }
        }
    }
}
