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
    /// Raises "secure-flag-missing" for session cookies whose value lacks the Secure flag; the
    /// counterpart rule handles other cookies.
    /// </summary>
    public class SessionCookieSecureFlagWatcher
    {
        private const string FindingPropertyHeaderName = "cookieName";

        /// <summary>
        /// Same pattern as the non-session rule: the flag must directly follow a ";", spaces
        /// allowed.
        /// </summary>
        private static readonly Regex RegexSecureFlag = new Regex(";\\s*(secure)(;|$|\\s)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public SessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil =
                aspnetCookieUtil ?? throw new ArgumentNullException("aspnetCookieUtil");
        }

        /// <summary>
        /// Check response with secure flag against rule.
        /// </summary>
        /// <param name="response">The response to check </param>
        /// <param name="setCookieHeaders">List of SetCookieHeaders</param>
        /// <param name="results">List of results</param>
        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders,
            List<FindingSensors> results)
        {
            // Missing headers or cookie list means no check and no finding.
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            foreach (var setCookieHeader in setCookieHeaders)
            {
                foreach (var cookie in setCookieHeader.Cookies)
                {
                    // Every cookie in every Set-Cookie header is evaluated separately.
                    EvaluateSecureCookieRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
                }
            }
        }

        /// <summary>
        /// When an individual cookie is found within setCookieHeaders, evaluate it.
        /// </summary>
        /// <param name="response">response definition</param>
        /// <param name="results">List of results to add finding to</param>
        /// <param name="header">The set-cookie header</param>
        /// <param name="cookieName">name of cookie</param>
        /// <param name="sessionCookieValue">value of cookie</param>
        private void EvaluateSecureCookieRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            //Only session cookies are checked by this rule.
            if (!_aspnetCookieUtil.IsSessionCookie(cookieName))
            {
                return;
            }

            //Check if individual cookie value contains the secure flag. if false, raise the sensor finding.
            if (!RegexSecureFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
                // The finding is added before its evidence and property are filled in; both appear
                // in the list because the same object is referenced.
                results.Add(finding);

                finding.Evidence = header.ToString();
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                Logging.LogDebug(() => $"SensorFinding [secure-flag-missing] found for: {response.RequestUrl} on cookie:{cookieName}={sessionCookieValue}");
            }
        }
    }
}
