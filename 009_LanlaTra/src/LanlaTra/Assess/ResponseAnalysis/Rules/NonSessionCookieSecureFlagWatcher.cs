/*
 * Reports cookies that AspnetCookieUtil does not treat as session cookies and whose value lacks a
 * Secure attribute. It adds one "cookie-header-missing-flags" finding per such cookie, with the
 * cookie's name as a property and the enclosing Set-Cookie header as evidence. Input arrives as
 * SetCookieHeader objects whose Cookies lists are walked in order.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public class NonSessionCookieSecureFlagWatcher
    {
        #region Fields

        private const string cookieName = "cookieName";
        /// <summary>
        /// Matches "secure" right after a ";", followed by ";", whitespace or the end, in the value
        /// part. "1; Secure" matches, while "1" does not.
        /// </summary>
        private readonly static Regex SecureRegex = new Regex(@";\s*(secure)(;|$|\s)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private readonly AspnetCookieUtil _aspnetCookieUtil;
        
        #endregion
        /// <summary>
        /// A null utility throws ArgumentNullException, since every cookie check asks it to
        /// classify the name.
        /// </summary>
        public NonSessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
        {
            if (aspnetCookieUtil == null)
            {
                throw new ArgumentNullException(nameof(aspnetCookieUtil));
            }

            this._aspnetCookieUtil = aspnetCookieUtil;
        }

        /// <summary>
        /// Nothing is reported when either the response headers or the parsed cookie list is null;
        /// an empty cookie list yields no findings.
        /// </summary>
        public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> findings)
        {
            if (response.ResponseHeaders == null || setCookieHeaders == null)
            {
                return;
            }
            foreach (SetCookieHeader setCookieHeader in setCookieHeaders)
            {
                foreach (var nvp in setCookieHeader.Cookies)
                {
                    CheckResponseCookie(response, findings, setCookieHeader.Header, nvp.name, nvp.value);
                }
            }
        }

        /// <summary>
        /// Unlike the HttpOnly check, "secure" must follow a ";" with only whitespace between, so
        /// "a; path=/secure" fails while "a; path=/; secure" passes.
        /// </summary>
        private void CheckResponseCookie(ResponseDefinition response, List<FindingSensors> findings, TelrarioHttpHeader header, string cookieName, string cookieValue)
        {
            // Test to see if the Secure attribute is set on a non-session cookie
            if (!this._aspnetCookieUtil.IsSessionCookie(cookieName) &&
                !SecureRegex.Match(cookieValue).Success)
            {
                FindingSensors finding = ResponseAnalyzer.CreateFinding("cookie-header-missing-flags", response);
                // Qualified with the class name because the parameter cookieName hides this
                // constant.
                finding.Properties.Add(NonSessionCookieSecureFlagWatcher.cookieName, cookieName);
                finding.Evidence = header.ToString();
                findings.Add(finding);
                Logging.LogDebug(() => "SensorFinding [cookie-header-missing-flags] found for: " + response.RequestUrl + " on cookie:" + cookieName + "=" + cookieValue);
            }
        }
    }
}
