using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class HttpOnlyCookieWatcher
    {
        /// <summary>
        /// The flag only counts when it follows a semicolon and is itself followed by a semicolon,
        /// whitespace or the end; it is matched against the value part, so "a; HttpOnly" matches but
        /// "a" or "httponly=1" alone do not.
        /// </summary>
        private static readonly Regex RegexHttpOnlyFlag = new Regex(
            ";.*(httponly)(;|$|\\s)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );
        private const string FindingPropertyHeaderName = "cookieName";
        private readonly AspnetCookieUtil _aspnetCookieUtil;

        public HttpOnlyCookieWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            _aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
        {
            // Without headers or parsed Set-Cookie entries there is nothing to check, so no
            // finding is raised.
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }

            // For every SetCookie header, and every cookie within that header, evaluate the httponly rule.
            foreach (var header in setCookieHeaders)
            {
                foreach (var cookie in header.Cookies)
                {
                    EvaluateHttpOnlyRule(response, results, header.Header, cookie.name, cookie.value);
                }
            }
        }

        private void EvaluateHttpOnlyRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            // Only session cookies are held to this rule; a session cookie whose value text lacks
            // the flag produces one finding per cookie.
            if (_aspnetCookieUtil.IsSessionCookie(cookieName) && !RegexHttpOnlyFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("httponly", response);
                finding.Evidence = header.ToString();
                results.Add(finding);
                // The cookie name is added after the finding is in the list, so the stored finding
                // carries it because it is the same object.
                finding.Properties.Add(FindingPropertyHeaderName, cookieName);
                Logging.LogDebug(() => $"SensorFinding [httponly] found for: {response.RequestUrl} on cookie:{cookieName}");
            }
        }
    }
}
