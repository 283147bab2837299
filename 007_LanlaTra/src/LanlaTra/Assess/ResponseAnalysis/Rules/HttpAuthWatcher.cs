using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// This class is a watcher that looks for header authentication.
    /// </summary>
    public static class HttpAuthWatcher
    {
        private const string AuthHeader = "WWW-Authenticate";
        private const string AuthBasic = "Basic";
        private const string AuthDigest = "Digest";

        /// <summary>
        /// Looks for any header sent to the client with Basic or Digest authentication challenges.
        /// </summary>
        /// <param name="response">The response in question.</param>
        /// <param name="findings">The list of findings.</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders != null)
            {
                foreach (var header in response.ResponseHeaders)
                {
                    // Header names compare case-insensitively, since HTTP header names are not
                    // case-sensitive.
                    if (!header.Name.Equals(AuthHeader, StringComparison.OrdinalIgnoreCase)) continue;

                    // The scheme is matched as a prefix, so each challenge header yields its own
                    // finding and one response can report several.
                    if (header.Value.StartsWith(AuthBasic, StringComparison.OrdinalIgnoreCase) ||
                        (header.Value.StartsWith(AuthDigest, StringComparison.OrdinalIgnoreCase)))
                    {
                        Logging.LogDebug(() => "SensorFinding [insecure-auth-protocol] found for: " + header.Value);

                        var finding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
                        // The value is cut to a 20-character snippet so the evidence stays short.
                        finding.Evidence = AuthHeader + ": " + StringUtil.Snippet(header.Value, 20);
                        findings.Add(finding);
                    }
                }
            }
        }
    }
}
