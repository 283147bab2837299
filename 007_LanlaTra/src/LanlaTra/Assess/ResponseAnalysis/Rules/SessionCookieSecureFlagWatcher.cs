/*
 * Flags cookies that the cookie utility classes as session cookies when their value text lacks a
 * Secure attribute. CheckResponse walks every cookie of every parsed Set-Cookie header. The
 * private rule adds one secure-flag-missing finding per offending cookie, with the full header as
 * evidence and the cookie name under cookieName.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class SessionCookieSecureFlagWatcher
    {
        private const string FindingPropertyHeaderName = "cookieName";
        private readonly AspnetCookieUtil _aspnetCookieUtil;

        /// <summary>
        /// Requires a semicolon, then "secure" ending at a semicolon, whitespace or the end, in the
        /// value part; "x; Secure" passes, "x" fails.
        /// </summary>
        private static readonly Regex RegexSecureFlag = new Regex(
            ";\\s*(secure)(;|$|\\s)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        public SessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
        {
            // Headers are only tested for null here; a null header collection or cookie list ends
            // the check with no findings.
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            // For every SetCookie header, and every cookie within that header, evaluate the secure flag rule.
            foreach (var header in setCookieHeaders)
            {
                foreach (var cookie in header.Cookies)
                {
                    EvaluateSecureCookieRule(response, results, header.Header, cookie.name, cookie.value);
                }
            }
        }

        private void EvaluateSecureCookieRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            // Example: a session cookie with value "abc; path=/; secure" matches and is left
            // alone, while "abc; path=/" is reported; a cookie not classed as a session cookie is
            // never reported by this rule.
            if (_aspnetCookieUtil.IsSessionCookie(cookieName) && !RegexSecureFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
                finding.Evidence = header.ToString();
                results.Add(finding);
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                Logging.LogDebug(() => $"SensorFinding [secure-flag-missing] found for: {response.RequestUrl} on cookie:{cookieName}");
            }
        }
    }
}
