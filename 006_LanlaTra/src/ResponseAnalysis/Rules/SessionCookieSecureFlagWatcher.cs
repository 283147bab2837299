/*
 * Flags session cookies that are set without the Secure attribute. CheckResponse walks Set-Cookie
 * headers that were already parsed into name and value pairs. A cookie counts as a session cookie
 * when AspnetCookieUtil matches its name, which includes any name starting with
 * __RequestVerificationToken_ as well as the configured names. Each such cookie whose value lacks
 * Secure yields a secure-flag-missing finding with the cookie name and the whole header as
 * evidence; a null header list or a null parsed list yields nothing.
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
    public class SessionCookieSecureFlagWatcher
    {
        /// <summary>
        /// The flag must appear as an attribute name directly after a semicolon, in any position
        /// among the attributes.
        /// </summary>
        private static readonly Regex _regexSecureFlag = new Regex(@";\s*(secure)(;|$|\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public SessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil )
        {
            // Rejecting a null helper here keeps every name test from meeting a null.
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
        {
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            foreach (var setCookieHeader in setCookieHeaders)
            {
                foreach (var cookie in setCookieHeader.Cookies)
                {
                    EvaluateSecureCookieRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
                }
            }
        }

        private void EvaluateSecureCookieRule(ResponseDefinition response, 
                                                                        List<FindingSensors> results,
                                                                        TelrarioHttpHeader header,
                                                                        string cookieName,
                                                                        string sessionCookieValue)
        {
            if (_aspnetCookieUtil.IsSessionCookie(cookieName))
            {
                // The value is tested as parsed, with no prefix added, because the pattern only
                // looks for a semicolon before Secure. For example, "tok; HttpOnly; Secure"
                // passes, while "tok; HttpOnly" produces a finding.
                if (!_regexSecureFlag.Match(sessionCookieValue).Success)
                {
                    var finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
                    finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                    finding.Evidence = header.ToString();
                    results.Add(finding);

                    Logging.Log(LoggingLevel.Verbose, () => "SensorFinding [secure-flag-missing] found for: " + response.RequestUrl + " on cookie:" + cookieName);
                }
            }
        }
    }
}
