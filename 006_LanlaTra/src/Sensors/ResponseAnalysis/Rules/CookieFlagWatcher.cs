/*
 * Scans a response's Set-Cookie headers for session and authentication cookies and adds a finding
 * to the caller's list for each one that lacks HttpOnly and each that lacks Secure. CheckResponse
 * splits each header value on commas. A piece containing "expires=" is joined with the next piece,
 * because a date holds a comma. It then splits each cookie at its first '=' into name and value
 * and passes matching cookies to both rule methods.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class CookieFlagWatcher
    {
        private const string SET_COOKIE_HEADER = "set-cookie";
        /// <summary>
        /// Anchored only at the start, so the name is matched by prefix; "ASP.NET_SessionIdX"
        /// matches as well.
        /// </summary>
        private static readonly Regex _regexSessionCookie = new Regex(@"^(ASP.NET_SessionId|.ASPXFORMSAUTH|FedAuth|__RequestVerificationToken_?)", RegexOptions.Compiled);
        /// <summary>
        /// Needs a ";" before the flag, so a bare value does not match; case is ignored. Applied
        /// to the value part only, as in "abc; path=/; HttpOnly".
        /// </summary>
        private static readonly Regex _regexHttpOnlyFlag = new Regex(@";.*(httponly)(;|$|\s)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// A ';' must come before the "secure" attribute, which may sit anywhere among the
        /// attributes, matched case-insensitively.
        /// </summary>
        private static readonly Regex _regexSecureFlag = new Regex(@";\s*(secure)\s*(;|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly char[] _comma = new[] { ',' };
        private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";
        private const string FINDING_PROPERTY_FULL_HEADER = "setCookieHeader";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            if (response.ResponseHeaders == null)
                return;
            
            foreach (var setCookieHeader in response.ResponseHeaders)
            {
                // Lowercasing makes the name check case-insensitive, so "Set-Cookie" matches.
                if (setCookieHeader.Name.ToLower() == SET_COOKIE_HEADER)
                {
                    var values = setCookieHeader.Value.Split(_comma, System.StringSplitOptions.RemoveEmptyEntries);
                    var cookies = new List<string>();
                    var aggregateCookieValue = string.Empty;
                    // Worked example: "a=1; expires=Wed, 21 Oct; path=/, b=2" splits into "a=1;
                    // expires=Wed", " 21 Oct; path=/" and " b=2". The first is held, the second is
                    // appended to give "a=1; expires=Wed 21 Oct; path=/" with the comma dropped,
                    // and " b=2" is added alone.
                    foreach (var value in values)
                    {
                        if (!string.IsNullOrEmpty(aggregateCookieValue))
                        {
                            aggregateCookieValue += value;
                            cookies.Add(aggregateCookieValue);
                            aggregateCookieValue = string.Empty;
                        }
                        else if (value.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            aggregateCookieValue = value;
                        else
                            cookies.Add(value);
                    }

                    foreach (var cookie in cookies)
                    {
                        var equalIndex = cookie.IndexOf('=');
                        // equalIndex > 0 skips pieces with no '=' and pieces with an empty name
                        // such as "=x".
                        if (equalIndex > 0 && equalIndex < cookie.Length)
                        {
                            // Trimmed because pieces after a comma begin with a space.
                            var headerName = cookie.Substring(0, equalIndex).Trim();
                            var headerValueStart = equalIndex + 1;
                            var headerValue = cookie.Substring(headerValueStart, cookie.Length - headerValueStart);
                            if (_regexSessionCookie.Match(headerName).Success)
                            {
                                EvaluateHttpOnlyRule(response, results, setCookieHeader, headerName, headerValue);
                                EvaluateSecureCookieRule(response, results, setCookieHeader, headerName, headerValue);
                            }
                        }
                    }
                }
            }
        }

        private static void EvaluateHttpOnlyRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            // One finding per cookie without the flag; Evidence is the whole header, so cookies
            // from one header share the same evidence text.
            if (!_regexHttpOnlyFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("httponly", response);
                finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                finding.Evidence = header.ToString();
                results.Add(finding);
                Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [httponly] found for: {response.RequestUrl} on cookie:{cookieName}");
            }
        }

        private static void EvaluateSecureCookieRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
        {
            // "abc; Secure" matches, but "abc; secure=1" does not, because only spaces, ';' or the
            // end may follow the word.
            if (!_regexSecureFlag.Match(sessionCookieValue).Success)
            {
                var finding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
                finding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
                finding.Evidence = header.ToString();
                results.Add(finding);
                Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [secure-flag-missing] found for: {response.RequestUrl} on cookie:{cookieName}");
            }
        }
    }
}
