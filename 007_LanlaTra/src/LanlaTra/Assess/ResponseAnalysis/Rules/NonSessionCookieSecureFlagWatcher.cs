/*
 * Flags cookies that the cookie utility does not class as session cookies when their value text
 * lacks a Secure attribute. CheckResponse walks every name/value pair of every parsed Set-Cookie
 * header. The private rule adds one finding per offending cookie to the caller's list, with the
 * whole header as evidence and the cookie name as a property. It uses the same regex as the
 * session-cookie secure check, with the session test negated.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class NonSessionCookieSecureFlagWatcher
    {
        private const string FindingPropertyHeaderName = "cookieName";
        private readonly AspnetCookieUtil _aspnetCookieUtil;

        /// <summary>
        /// Matches "secure" only right after a semicolon, ending at a semicolon, whitespace or the
        /// end, in the value part; "a; Secure" passes, "a" fails.
        /// </summary>
        private static readonly Regex RegexSecureFlag = new Regex(
            ";\\s*(secure)(;|$|\\s)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        public NonSessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders,
            List<FindingSensors> findings)
        {
            // Only a null header collection or a null cookie list stops the check early; an empty
            // list simply yields no findings.
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            foreach (var header in setCookieHeaders)
            {
                foreach (var cookie in header.Cookies)
                {
                    EvaluateCookieFlagsMissingRule(response, findings,
                        header.Header, cookie.name, cookie.value);
                }
            }
        }

        private void EvaluateCookieFlagsMissingRule(ResponseDefinition response, List<FindingSensors> findings,
            TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            // Example: a cookie "theme" that is not a session cookie, with value "dark; HttpOnly",
            // has no "; secure" part and is reported, while "dark; Secure" is not.
            if (!_aspnetCookieUtil.IsSessionCookie(cookieName) && !RegexSecureFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("cookie-header-missing-flags", response);
                finding.Evidence = header.ToString();
                findings.Add(finding);
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                Logging.LogDebug(() => $"SensorFinding [cookie-header-missing-flags] found for: {response.RequestUrl} on cookie:{cookieName}");
            }
        }
    }
}
