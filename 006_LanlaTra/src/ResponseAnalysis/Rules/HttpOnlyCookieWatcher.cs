/*
 * Flags session cookies that are set without the HttpOnly attribute. CheckResponse walks
 * Set-Cookie headers that were already parsed into name and value pairs. Each cookie whose name
 * AspnetCookieUtil treats as a session cookie, and whose value fails the HttpOnly pattern, yields
 * an httponly finding carrying the cookie name and the whole header as evidence. Non-session
 * cookies are not flagged here, and a null header list on the response or a null parsed list
 * yields nothing.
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
    public class HttpOnlyCookieWatcher
    {
        /// <summary>
        /// The pattern needs an equals sign, some text, a semicolon, more text, and then httponly
        /// followed by a semicolon, whitespace or the end of the string. Matching ignores case. For
        /// example, "=abc; path=/; HttpOnly" matches, while "=abc; path=/" does not and so produces
        /// a finding.
        /// </summary>
        private static readonly Regex _regexHttpOnlyFlag = new Regex(@"=.+;.+(httponly)(;|$|\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public HttpOnlyCookieWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            // A null helper is rejected at construction, so the per-cookie name test never meets a
            // null.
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
                    EvaluateHttpOnlyRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
                }
            }
        }


        private void EvaluateHttpOnlyRule(ResponseDefinition response,
                                                                    List<FindingSensors> results,
                                                                    TelrarioHttpHeader header,
                                                                    string cookieName,
                                                                    string sessionCookieValue)
        {
            if (_aspnetCookieUtil.IsSessionCookie(cookieName))
            {
                // The regex runs against the cookie value parsed from the header, which still
                // carries the attributes but not the leading equals sign, so it is prefixed here.
                if (!_regexHttpOnlyFlag.Match("=" + sessionCookieValue).Success)
                {
                    var finding = ResponseAnalyzer.CreateFinding("httponly", response);
                    finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                    finding.Evidence = header.ToString();
                    results.Add(finding);

                    Logging.Log(LoggingLevel.Verbose, () => "SensorFinding [httponly] found for: " + response.RequestUrl + " on cookie:" + cookieName);
                }
            }
        }
    }
}
