/*
 * Decides whether a response is protected against framing by an X-Frame-Options header, and
 * reports clickjacking-control-missing when it is not. CheckFrameBreaking is also used by
 * ResponseAnalyzer to test server-level headers.
 */
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.ObservedPath;
using System.Collections.Generic;

namespace LanlaTra.Assess.ResponseAnalysis.Rules {

    /// <summary>
    /// 
    /// Categories:
    //  http://cwe.mitre.org/data/definitions/693.html
    //  http://capec.mitre.org/data/definitions/103.html
    /// </summary>
    public static class ClickjackingWatcher {
        // The 'clickjack' prefix is purposefully added to avoid conflict with another existing constant
        private const string CLICKJACK_XFRAME_HEADER = "x-frame-options";
        /// <summary>
        /// Compared case-insensitively, so "DENY" and "SameOrigin" qualify, while any other value
        /// does not.
        /// </summary>
        private static string[] CLICKJACK_GOOD_XFRAME_VALUES = new string[] { "deny", "sameorigin" };

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results) {
            // A response marked as a safe file type never gets this finding, even when it has no
            // header.
            if (!response.IsFileTypeSafeAgainstParamPollAndClickjacking && CheckFrameBreaking(response.ResponseHeaders) == null) {

                Logging.LogDebug(() => "SensorFinding [clickjacking-control-missing] found for: " + response?.RequestUrl);
                FindingSensors finding = ResponseAnalyzer.CreateFinding("clickjacking-control-missing", response);
                results.Add(finding);
            }
        }

        /// <summary>
        /// Returns the first X-Frame-Options header, matched by name in any case, whose comma-split
        /// values include a good value. For example, "sameorigin, x" returns that header. Returns
        /// null for null headers or when no header qualifies.
        /// </summary>
        public static TelrarioHttpHeader CheckFrameBreaking(List<TelrarioHttpHeader> headers) {
            if (headers == null) {
                return null;
            }

            foreach (TelrarioHttpHeader header in headers) {
                if (header.Name.Equals(CLICKJACK_XFRAME_HEADER, System.StringComparison.OrdinalIgnoreCase)) {
                    foreach (string value in StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator)) {
                        foreach (string good in CLICKJACK_GOOD_XFRAME_VALUES) {
                            if (value.Equals(good, System.StringComparison.OrdinalIgnoreCase)) {
                                return header;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
