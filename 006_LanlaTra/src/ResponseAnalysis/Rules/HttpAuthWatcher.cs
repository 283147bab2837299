/*
 * Adds an insecure-auth-protocol finding for each WWW-Authenticate response header whose value
 * begins with Basic or Digest. The header name and both scheme prefixes are compared ignoring
 * case. One response can yield several findings, one per matching header, and a null header list
 * yields none.
 */
using System;
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.ResponseAnalysis;
using LanlaTra.Model.Trace;

namespace LanlaTra.ResponseAnalysis.Rules
{
    public static class HttpAuthWatcher
    {
        private const string AUTH_HEADER = "WWW-Authenticate";

        private const string AUTH_BASIC = "Basic";
        private const string AUTH_DIGEST = "Digest";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders == null)
            {
                return;
            }

            using (var enumerator = response.ResponseHeaders.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var header = enumerator.Current;
                    if (!header.Name.Equals(AUTH_HEADER, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only the start of the value is checked: "Basic realm=x" matches, while
                    // "Bearer realm=x" does not.
                    if (header.Value.StartsWith(AUTH_BASIC, StringComparison.OrdinalIgnoreCase) ||
                        header.Value.StartsWith(AUTH_DIGEST, StringComparison.OrdinalIgnoreCase))
                    {
                        Logging.Log(LoggingLevel.Verbose, () => "SensorFinding [insecure-auth-protocol] found for: " + header.Value);
                        var finding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
                        // The evidence repeats the header name and passes the value through
                        // StringUtil.Snippet with 20.
                        finding.Evidence = "WWW-Authenticate: " + StringUtil.Snippet(header.Value, 20);
                        findings.Add(finding);
                    }
                }
            }
        }
    }
}
