/*
 * Looks in the request headers for one named exactly "AspFilterSessionId", compared with case,
 * that has a value. When found, it builds a rewritten URL by putting "/(value)" after the first
 * occurrence of the application's virtual path in the request URL. It adds that URL and any
 * Referer value to a "session-rewriting" finding. CheckResponse catches a NullReferenceException
 * from the analysis and logs it instead of letting it propagate.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class SessionRewriteWatcher
    {
        /// <summary>
        /// Both groups are optional, so IsMatch succeeds on any value, even an empty one. In
        /// practice the header name decides the match.
        /// </summary>
        private static Regex _regexRewritePattern = new Regex(
                                                @"((S\([a-z0-9]{24}\))?(F\(\S+\))?)",
                                                        RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static string SESSION_REWRITE_HEADER = "AspFilterSessionId";
        private static string HEADER_REFERER = "referer";

        public static void CheckResponse(ResponseDefinition response,
            List<FindingSensors> findings,
            string appVirtualPath)
        {
            try
            {
                AnalyzeUrl(response, findings, appVirtualPath);
            }
            catch (NullReferenceException nullException)
            {
                // Only NullReferenceException is caught here. Any other exception reaches the
                // caller.
                Logging.LogError($"Error analyzing session rewrite rule for {response.RequestUrl}. Headers: {response.RequestHeaders?.Count}.  Exception: {nullException}");
            }
        }

        private static void AnalyzeUrl(ResponseDefinition response,
            List<FindingSensors> findings,
            string appVirtualPath)
        {
            if (response?.RequestHeaders == null || response.RequestHeaders.Count == 0)
            {
                return;
            }

            foreach (TelrarioHttpHeader header in response.RequestHeaders)
            {
                // A null appVirtualPath means nothing is ever reported.
                if (header.Name != null && header.Value != null && appVirtualPath != null &&
                    header.Name == SESSION_REWRITE_HEADER && _regexRewritePattern.IsMatch(header.Value))
                {
                    Logging.Log(LoggingLevel.debug, () => $"SensorFinding [session-rewriting] found for: {response?.RequestUrl}");
                    var finding = ResponseAnalyzer.CreateFinding("session-rewriting", response);
                    // The path is escaped so that its characters match literally, ignoring case.
                    var regex = new Regex(Regex.Escape(appVirtualPath), RegexOptions.IgnoreCase);
                    var stitchPath = appVirtualPath + "/(" + header.Value + ")";
                    var stitchUrl = regex.Replace(response.RequestUrl, stitchPath, 1);
                    finding.Properties.Add("rewriteUrl", stitchUrl);

                    // find referer if it exists
                    var refererValue = "";
                    foreach (TelrarioHttpHeader reqHeader in response.RequestHeaders)
                    {
                        // The Referer name is matched ignoring case, and the first match wins.
                        if (reqHeader.Name.ToLower() == HEADER_REFERER)
                        {
                            refererValue = reqHeader.Value;
                            break;
                        }
                    }

                    // The referer property is always added, with an empty string when the request
                    // had no Referer.
                    finding.Properties.Add(HEADER_REFERER, refererValue);
                    findings.Add(finding);
                    // Returning here limits each response to one finding.
                    return;
                }
            }
        }
    }
}
