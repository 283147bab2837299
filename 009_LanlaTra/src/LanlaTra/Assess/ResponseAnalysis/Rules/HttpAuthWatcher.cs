/*
 * Adds one "insecure-auth-protocol" finding for every WWW-Authenticate header whose value begins
 * with "Basic" or "Digest", ignoring case. A response offering both schemes in separate headers
 * therefore yields two findings.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using DalteNo.Utilities;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;

    public static class HttpAuthWatcher
    {
        private const string WWW_AUTHENTICATE = "WWW-Authenticate";
        private const string BASIC = "Basic";
        private const string DIGEST = "Digest";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Only a null list is guarded; an empty list simply runs the loop zero times.
            if (response.ResponseHeaders == null)
            {
                return;
            }

            foreach (TelrarioHttpHeader header in response.ResponseHeaders)
            {
                if (!header.Name.Equals(WWW_AUTHENTICATE, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!header.Value.StartsWith(BASIC, StringComparison.OrdinalIgnoreCase) &&
                    !header.Value.StartsWith(DIGEST, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Logging.LogDebug(() => "SensorFinding [insecure-auth-protocol] found for: " + header.Value);
                FindingSensors finding = ResponseAnalyzer.CreateFinding("insecure-auth-protocol", response);
                // Evidence pairs the header name with StringUtil.Snippet applied to the value and
                // 20, rather than the whole value.
                finding.Evidence = "WWW-Authenticate: " + StringUtil.Snippet(header.Value, 20);
                findings.Add(finding);
            }
        }
    }
}
