using System;
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

/// This rule looks for HTML pages that do not specify DENY or SAMEORIGIN in an x-frame-options header.  This
/// is an anti-clickjacking response.

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class ClickjackingWatcher
    {
        private static string[] CLICKJACK_GOOD_XFRAME_VALUES = new[] { "deny"
            , "sameorigin" };

        private const string CLICKJACK_XFRAME_HEADER = "x-frame-options";

        /// <summary>
        /// Finds nothing when the file type is marked safe or when a valid X-Frame-Options header
        /// is present.
        /// </summary>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            // If the file was determined to be safe for clickjack checks, don't bother
            // checking.  If not, check for the presence of a proper X-Frame header with
            // supported values
            if (response.IsFileTypeSafeAgainstParamPollAndClickjacking
                || CheckFrameBreaking(response.ResponseHeaders) != null)
            {
                return;
            }

            Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [clickjacking-control-missing] found for: {response?.RequestUrl}");
            FindingSensors finding = ResponseAnalyzer.CreateFinding("clickjacking-control-missing", response);
            results.Add(finding);
        }

        /// <summary>
        /// Returns the first X-Frame-Options header that has a DENY or SAMEORIGIN entry, compared
        /// without regard to case, or null otherwise. A header with a null Name throws.
        /// </summary>
        public static TelrarioHttpHeader CheckFrameBreaking(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                return null;
            }

            foreach (var header in headers)
            {
                if (header.Name.Equals(CLICKJACK_XFRAME_HEADER, StringComparison.OrdinalIgnoreCase))
                {
                    // header we are looking for
                    // check for comma separated value
                    var splitValues = StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator);
                    foreach (var splitValue in splitValues)
                    {        
                        // Check each of the possible good values
                        foreach (var goodValue in CLICKJACK_GOOD_XFRAME_VALUES)
                        {
                            if (splitValue.Equals(goodValue, StringComparison.OrdinalIgnoreCase))
                            {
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
