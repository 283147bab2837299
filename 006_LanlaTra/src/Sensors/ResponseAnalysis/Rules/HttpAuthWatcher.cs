using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    /// <summary>
    /// Watch for the various types of authentication headers that might be present
    /// in the request. Findings are generated for headers that use BASIC
    /// or DIGEST authentication.
    /// </summary>
    public static class HttpAuthWatcher
    {
        /// <summary>
        /// Header names are matched without case sensitivity, so "authorization" in
        /// lowercase is also caught.
        /// </summary>
        private static string AUTH_HEADER = "Authorization";
        private static string AUTH_BASIC = "Basic";
        private static string AUTH_DIGEST = "Digest";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            if (response.RequestHeaders == null)
            {
                return;
            }

            // The request headers are checked, not the response headers, because the client sends
            // the credentials.
            foreach (TelrarioHttpHeader header in response.RequestHeaders)
            {
                if (string.Equals(header.Name, AUTH_HEADER, StringComparison.OrdinalIgnoreCase))
                {
                    // The scheme must appear at the start of the value, with an ordinal match that
                    // is case sensitive, so "basic xyz" in lowercase raises no finding.
                    if (header.Value.StartsWith(AUTH_BASIC, StringComparison.Ordinal))
                    {
                        Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [insecure-auth-protocol] (Basic) found for: " + response.RequestUrl);
                        FindingSensors sensorFinding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
                        // Evidence is cut down with Snippet(20) so that only a short prefix of the
                        // credential value is recorded.
                        sensorFinding.Evidence = AUTH_HEADER + ": " + header.Value.Snippet(20);
                        findings.Add(sensorFinding);
                    }
                    else if (header.Value.StartsWith(AUTH_DIGEST, StringComparison.Ordinal))
                    {
                        Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [insecure-auth-protocol] (Digest) found for: {response.RequestUrl}");
                        FindingSensors sensorFinding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
                        sensorFinding.Evidence = AUTH_HEADER + ": " + header.Value.Snippet(20);
                        findings.Add(sensorFinding);
                    }
                }
            }
        }
    }
}
