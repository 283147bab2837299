/*
 * Reports session cookies that are set without an HttpOnly attribute. CheckResponse walks each
 * pre-parsed SetCookieHeader and each name/value pair inside it. When AspnetCookieUtil treats the
 * name as a session cookie and the value does not match HttpOnlyRegex, it adds an "httponly"
 * finding keyed by cookie name, with the whole header as evidence.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class HttpOnlyCookieWatcher
    {
        private const string HttpOnly = "httponly";
        private const string cookieName = "cookieName";
        
        private readonly AspnetCookieUtil _aspnetCookieUtil;

        // Regex to determine if flag HttpOnly is set or not
        private static readonly Regex HttpOnlyRegex = new Regex(@";.*(httponly)(;|$|\s)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The utility is required because every cookie check asks it whether a name is a session
        /// cookie.
        /// </summary>
        public HttpOnlyCookieWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            if (aspnetCookieUtil == null)
            {
                throw new ArgumentNullException(nameof(aspnetCookieUtil));
            }

            this._aspnetCookieUtil = aspnetCookieUtil;
        }

        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
        {
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }
            foreach (SetCookieHeader setCookieHeader in setCookieHeaders)
            {
                foreach (var nvp in setCookieHeader.Cookies)
                {
                    CheckResponseCookie(response, results, setCookieHeader.Header, nvp.name, nvp.value);
                }
            }
        }

        /// <summary>
        /// The regex needs a ";" somewhere before "httponly" and ";", whitespace or the end after
        /// it: "abc; Path=/; HttpOnly" matches, while "abc" or a bare "HttpOnly" do not.
        /// </summary>
        private void CheckResponseCookie(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string cookieValue)
        {
            // Test to see if the HttpOnly attribute is set
            if (this._aspnetCookieUtil.IsSessionCookie(cookieName) &&
                !HttpOnlyRegex.Match(cookieValue).Success)
            {
                FindingSensors finding = ResponseAnalyzer.CreateFinding(HttpOnly, response);
                // The class qualifier is needed because the cookieName parameter hides the
                // constant; without it the cookie's own name would become the property key.
                finding.Properties.Add(HttpOnlyCookieWatcher.cookieName, cookieName);
                finding.Evidence = header.ToString();
                results.Add(finding);
                Logging.LogDebug(() => "SensorFinding [httponly] found for: " + response.RequestUrl + " on cookie:" + cookieName + "=" + cookieValue);
            }
        }
    }
}
