using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// Covers the cookies the session rules skip: raises "cookie-header-missing-flags" when a
    /// cookie that is not a session cookie lacks the Secure flag.
    /// </summary>
    public class NonSessionCookieSecureFlagWatcher
    {
        private const string FindingPropertyHeaderName = "cookieName";

        /// <summary>
        /// Matches "secure" as an attribute right after a ";" (spaces allowed), ending at ";",
        /// whitespace or end of text.
        /// </summary>
        private static readonly Regex RegexSecureFlag = new Regex(";\\s*(secure)(;|$|\\s)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public NonSessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil = aspnetCookieUtil ??
                                throw new ArgumentNullException("aspnetCookieUtil");
        }

        /// <summary>
        /// Check response with secure flag against rule.
        /// </summary>
        /// <param name="response">The response to check </param>
        /// <param name="setCookieHeaders">List of SetCookieHeaders</param>
        /// <param name="findings">List of finding results</param>
        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders,
            List<FindingSensors> findings)
        {
            // With no headers or no parsed cookies there is nothing to evaluate, so the findings
            // list is left unchanged.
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

        /// <summary>
        /// When an individual cookie is found within setCookieHeaders, evaluate it.
        /// </summary>
        /// <param name="response">response definition</param>
        /// <param name="findings">List of results to add finding to</param>
        /// <param name="header">The set-cookie header</param>
        /// <param name="cookieName">name of cookie</param>
        /// <param name="sessionCookieValue">value of cookie</param>
        private void EvaluateCookieFlagsMissingRule(ResponseDefinition response, List<FindingSensors> findings, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            //do not raise this finding if cookie is a session cookie. We raise this finding if the cookie is not a session & doesn't contain the secure flag.
            if (_aspnetCookieUtil.IsSessionCookie(cookieName))
            {
                // Session cookies are reported by the session Secure rule instead, so skipping
                // them here keeps one finding per cookie.
                return;
            }

            //Check if individual cookie value contains the secure flag.
            if (!RegexSecureFlag.Match(sessionCookieValue).Success)
            {
                // Only the Secure flag is tested despite the finding name; HttpOnly is not
                // considered for these cookies.
                var finding = ResponseAnalyzer.CreateFinding("cookie-header-missing-flags", response);
                finding.Evidence = header.ToString();
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                findings.Add(finding);
                Logging.LogDebug(() => $"SensorFinding [cookie-header-missing-flags] found for: {response.RequestUrl} on cookie:{cookieName}={sessionCookieValue}");
            }
        }
    }
}
