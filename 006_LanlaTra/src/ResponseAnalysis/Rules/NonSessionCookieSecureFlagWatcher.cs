/*
 * Flags cookies that are not session cookies when they are set without the Secure attribute; it is
 * the counterpart of the session-cookie check. CheckResponse walks Set-Cookie headers that were
 * already parsed into name and value pairs. Each cookie that AspnetCookieUtil does not treat as a
 * session cookie, and whose value lacks a Secure attribute, yields a cookie-header-missing-flags
 * finding with the cookie name and the whole header as evidence. A null header list on the
 * response or a null parsed list yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LanlaTra.Sensors.ResponseAnalysis;
using LanlaTra.Model.Trace;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;

namespace LanlaTra.ResponseAnalysis.Rules
{
    public class NonSessionCookieSecureFlagWatcher
    {
        /// <summary>
        /// The flag must appear as an attribute name directly after a semicolon, in any position
        /// among the attributes; the match is case-insensitive.
        /// </summary>
        private static readonly Regex _regexSecureFlag = new Regex(@";\s*(secure)(;|$|\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public NonSessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            // Rejecting a null helper here keeps the per-cookie name test from meeting a null.
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            foreach (var setCookieHeader in setCookieHeaders)
            {
                foreach (var cookie in setCookieHeader.Cookies)
                {
                    EvaluateCookieFlagsMissingRule(response, findings, setCookieHeader.Header, cookie.name, cookie.value);
                }
            }
        }

        
        private void EvaluateCookieFlagsMissingRule(ResponseDefinition response,
                                                                                List<FindingSensors> findings,
                                                                                TelrarioHttpHeader header,
                                                                                string cookieName,
                                                                                string sessionCookieValue)
        {
            // The session-name test runs first, so the regex is evaluated only for non-session
            // cookies. For example, the value "v; Path=/; Secure" matches the pattern and is
            // skipped, while "v; Path=/" has no Secure attribute and produces a finding.
            if (!_aspnetCookieUtil.IsSessionCookie(cookieName) && !_regexSecureFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("cookie-header-missing-flags", response);
                finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                finding.Evidence = header.ToString();
                findings.Add(finding);

                Logging.Log(LoggingLevel.Verbose, () => "SensorFinding [cookie-header-missing-flags] found for: " + response.RequestUrl + " on cookie:" + cookieName);
            }
        }
    }
}
