/*
 * Checks a response for an X-XSS-Protection header that turns the browser filter off and reports
 * it. Headers are scanned in order, and the first one whose value starts with "0" ends the scan.
 * One finding built by ResponseAnalyzer.CreateFinding is then appended to the caller's list.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using System;
    using System.Collections.Generic;
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;

    /// <summary>
    /// Watch the reponse for headers disabling the protection.
    /// </summary>
    public static class XxssProtectionHeaderWatcher
    {
        #region |  Fields  |

        /// <summary>
        /// Compared case-insensitively, so "X-XSS-Protection" matches too.
        /// </summary>
        private const string X_XSS_PROTECTION = "x-xss-protection";

        #endregion |  Fields  |

        #region |  Public methods  |

        /// <summary>
        /// Create an XSS finding if the protection header disables the protection.
        /// </summary>
        /// <param name="response">The response definition.</param>
        /// <param name="findings">List which contains the findings.</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // With no headers, nothing is added to findings.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            var validHeaderUsed = false;

            for (var i = 0; i < response.ResponseHeaders.Count; ++i)
            {
                var header = response.ResponseHeaders[i];
                if (!header.Name.Equals(X_XSS_PROTECTION, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first character decides: "0" and "0; mode=block" count, while "1;
                // mode=block" does not.
                if (header.Value.StartsWith("0"))
                {
                    validHeaderUsed = true;
                    // Stopping here keeps the output to at most one finding, even when several
                    // headers disable the protection.
                    break;
                }
            }

            if (validHeaderUsed)
            {
                Logging.LogDebug(() => $"SensorFinding [{ResponseRules.XXSS_PROTECTION_HEADER_DISABLED}] found for: {response.RequestUrl}");
                var finding = ResponseAnalyzer.CreateFinding(ResponseRules.XXSS_PROTECTION_HEADER_DISABLED, response);

                findings.Add(finding);
            }
        }

        #endregion |  Public methods  |
    }
}
