using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// Watches for the precense of the X-FRAME-OPTIONS header
    /// </summary>
    public static class ClickjackingWatcher
    {
        private const string ClickJackXFrameHeader = "x-frame-options";
        private static readonly string[] ClickJackGoodXFrameValues = { "deny", "sameorigin" };

        /// <summary>
        /// Check the HTTP response for the presence of the clickjack header
        /// </summary>
        /// <param name="response">the HTTP response data</param>
        /// <param name="results">The list to fill with findings</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            // A finding needs both a file type not marked safe and no qualifying header; the
            // header scan is skipped for safe file types.
            if (!response.IsFileTypeSafeAgainstParamPollAndClickjacking && CheckFrameBreaking(response.ResponseHeaders) == null)
            {
                Logging.LogDebug(() => "SensorFinding [clickjacking-control-missing] found for: " + response?.RequestUrl);
                var finding = ResponseAnalyzer.CreateFinding("clickjacking-control-missing", response);
                results.Add(finding);
            }
        }

        /// <summary>
        /// Check the connection for the secure framebreating flag. Exposed for testing
        /// </summary>
        /// <param name="headers">The headers to analyze</param>
        /// <returns>a header representing the secure frame flag if it has one, null otherwise</returns>
        public static TelrarioHttpHeader CheckFrameBreaking(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
                return null;

            foreach (var header in headers)
            {
                if (!header.Name.Equals(ClickJackXFrameHeader, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A comma-separated value qualifies if any one of its parts matches, so "deny,
                // allow-from x" still counts as protected.
                var headerValues = StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator);
                foreach(var headerValue in headerValues)
                {
                    foreach(var goodValue in ClickJackGoodXFrameValues)
                    {
                        if (headerValue.Equals(goodValue, StringComparison.OrdinalIgnoreCase))
                        {
                            // Returns the first matching header, so later duplicate headers are
                            // never examined.
                            return header;
                        }
                    }
                }
            }
            // Also reached when the header is present but carries no accepted value, which callers
            // treat the same as missing.
            return null;
        }
    }
}
