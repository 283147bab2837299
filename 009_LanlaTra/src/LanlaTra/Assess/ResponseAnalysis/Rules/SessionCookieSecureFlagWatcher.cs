/*
 * Reports session cookies, as judged by AspnetCookieUtil, whose value has no Secure attribute,
 * adding a "secure-flag-missing" finding per cookie with its name and the full Set-Cookie header
 * as evidence. Its condition is the session-side counterpart of NonSessionCookieSecureFlagWatcher,
 * which uses the same regex on the other cookies. So for a given IsSessionCookie answer, only one
 * of the two reports a cookie without Secure.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class SessionCookieSecureFlagWatcher
    {
        #region Fields
        private const string cookieName = "cookieName";
        
        // Regex to determine if flag Secure is set or not
        private readonly static Regex SecureRegex = new Regex(@";\s*(secure)(;|$|\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly AspnetCookieUtil _aspnetCookieUtil;
        #endregion
        /// <summary>
        /// Rejects a null utility with ArgumentNullException, since every later check depends on
        /// it.
        /// </summary>
        public SessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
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
        /// SecureRegex accepts "1; Secure; Path=/" but not "1" or "1; securex", since "secure" must
        /// end at ";", whitespace or the end.
        /// </summary>
        private void CheckResponseCookie(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string cookieValue)
        {
            // Test to see if the Secure attribute is set
            if (this._aspnetCookieUtil.IsSessionCookie(cookieName) &&
                !SecureRegex.Match(cookieValue).Success)
            {
                FindingSensors finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
                // Class-qualified because the cookieName parameter shadows the constant of the
                // same name.
                finding.Properties.Add(SessionCookieSecureFlagWatcher.cookieName, cookieName);
                finding.Evidence = header.ToString();
                results.Add(finding);
                Logging.LogDebug(() => "SensorFinding [secure-flag-missing] found for: " + response.RequestUrl + " on cookie:" + cookieName + "=" + cookieValue);
            }
        }
    }
}
