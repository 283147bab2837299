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
    /// Raises an "httponly" finding for each session cookie whose value lacks the HttpOnly flag;
    /// non-session cookies are ignored.
    /// </summary>
    public class HttpOnlyCookieWatcher
    {
        private const string FindingPropertyHeaderName = "cookieName";

        /// <summary>
        /// The pattern needs a ";" before "httponly" in the value part, so both "b; httponly" and
        /// "b;httponly" match.
        /// </summary>
        private static readonly Regex RegexHttpOnlyFlag = new Regex(";.*(httponly)(;|$|\\s)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public HttpOnlyCookieWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException("aspnetCookieUtil");
        }

        /// <summary>
        /// Check response with httponly flag against rule.
        /// </summary>
        /// <param name="response">The response to check </param>
        /// <param name="setCookieHeaders">List of SetCookieHeaders</param>
        /// <param name="results">List of results</param>
        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
        {
            // Both the response headers and the parsed cookie list must be present; otherwise
            // nothing is checked and no finding is added.
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }
            
            foreach (var setCookieHeader in setCookieHeaders)
            {
                foreach (var cookie in setCookieHeader.Cookies)
                {
                    // Each cookie is judged on its own, so one Set-Cookie header with several
                    // cookies can yield several findings sharing the same evidence.
                    EvaluateHttpOnlyRule(response, results, setCookieHeader.Header, cookie.name, cookie.value);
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
        private void EvaluateHttpOnlyRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            //Check if the cookie is a session cookie. don't check regex or raise finding if false.
            if (!_aspnetCookieUtil.IsSessionCookie(cookieName))
            {
                return;
            }

            //Check if individual cookie value contains the HttpOnly flag.
            if (!RegexHttpOnlyFlag.Match(sessionCookieValue).Success)
            {
                // The evidence is the whole Set-Cookie header, not only the offending cookie.
                var finding = ResponseAnalyzer.CreateFinding("httponly", response);
                finding.Evidence = header.ToString();
                results.Add(finding);
                // The finding is already in the list here, so the property still shows up because
                // the same object is referenced.
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                Logging.LogDebug(() => $"SensorFinding [httponly] found for: {response.RequestUrl} on cookie:{cookieName}={sessionCookieValue}");
            }
        }
    }
}
