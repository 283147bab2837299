/*
 * Parses Set-Cookie response headers into name/value pairs grouped per header, and tells by name
 * whether a cookie is a session or authentication cookie. GetAllCookies and its parser are static
 * and need no instance. IsSessionCookie depends on the regex the constructor builds from the
 * configured cookie names.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules {
    public class AspnetCookieUtil {

        /// <summary>
        /// Header names are lowered before they are compared with this, so the constant is lower
        /// case.
        /// </summary>
        public const string SET_COOKIE_HEADER = "set-cookie";

        private readonly Regex _regexSessionCookie;
        private static readonly char[] _comma = new char[] { ',' };

        /// <summary>
        /// Builds one anchored alternation. For example, "SID", "AUTH" and no third name give
        /// ^(SID|AUTH|__RequestVerificationToken_.*)$. Only whole names match, names are escaped so
        /// dots are literal, and the anti-forgery prefix is always present even when all three
        /// names are empty.
        /// </summary>
        public AspnetCookieUtil(string sessionCookieName, string formsAuthCookieName, string fedAuthCookieName) {
            StringBuilder sbSessionCookie = new StringBuilder("^(");
            if (!string.IsNullOrEmpty(sessionCookieName)) {
                sbSessionCookie.Append(Regex.Escape(sessionCookieName)).Append("|");
            }
            if (!string.IsNullOrEmpty(formsAuthCookieName)) {
                sbSessionCookie.Append(Regex.Escape(formsAuthCookieName)).Append("|");
            }
            if (!string.IsNullOrEmpty(fedAuthCookieName)) {
                sbSessionCookie.Append(Regex.Escape(fedAuthCookieName)).Append("|");
            }
            sbSessionCookie.Append("__RequestVerificationToken_.*)$");
            _regexSessionCookie = new Regex(sbSessionCookie.ToString(), RegexOptions.Compiled);
        }

        public bool IsSessionCookie(string name) {
            return _regexSessionCookie.IsMatch(name);
        }

        /// <summary>
        /// Returns null rather than an empty list when there are no headers or no usable cookie.
        /// Each Set-Cookie header that yields at least one cookie becomes one SetCookieHeader.
        /// </summary>
        public static List<SetCookieHeader> GetAllCookies(ResponseDefinition response) {
            List<SetCookieHeader> setCookieHeaders = null;
            if (response.ResponseHeaders == null) {
                return setCookieHeaders;
            }
            foreach (TelrarioHttpHeader h in response.ResponseHeaders) {
                if (h.Name.ToLower() != SET_COOKIE_HEADER) {
                    continue;
                }

                List<string> rawCookieList = ParseCookiesFromHeaderValue(h.Value);
                if (rawCookieList.Count <= 0) {
                    continue;
                }

                SetCookieHeader setCookieHeader = null;
                foreach (string rawCookie in rawCookieList) {
                    // A fragment with no '=' or with '=' first has no name and is skipped. The
                    // value keeps everything after the first '=', so "a=1; path=/" gives name "a"
                    // and value "1; path=/".
                    int i = rawCookie.IndexOf('=');
                    if (i <= 0 || i >= rawCookie.Length) {
                        continue;
                    }

                    string cookieName = rawCookie.Substring(0, i);
                    int valueIndex = i + 1;
                    string cookieValue = rawCookie.Substring(valueIndex, rawCookie.Length - valueIndex);
                    if (setCookieHeader == null) {
                        setCookieHeader = new SetCookieHeader(h);
                    }
                    setCookieHeader.Cookies.Add(new NameValuePair(cookieName, cookieValue));
                }

                if (setCookieHeader != null) {
                    if (setCookieHeaders == null) {
                        setCookieHeaders = new List<SetCookieHeader>();
                    }
                    setCookieHeaders.Add(setCookieHeader);
                }
            }
            return setCookieHeaders;
        }

        private static List<string> ParseCookiesFromHeaderValue(string headerValue) {
            // Splits a comma-joined header, but a fragment containing "expires=" is held and
            // joined to the next fragment without the comma. So "b=2; Expires=X, Y; path=/"
            // becomes "b=2; Expires=X Y; path=/", while "a=1, c=3" stays as "a=1" and " c=3".
            string[] cookieStrings = headerValue.Split(_comma, System.StringSplitOptions.RemoveEmptyEntries);
            List<string> cookies = new List<string>();
            string cookie = string.Empty;
            foreach (string cookieStr in cookieStrings) {
                if (!string.IsNullOrEmpty(cookie)) {
                    cookie += cookieStr;
                    cookies.Add(cookie);
                    cookie = string.Empty;
                } else if (cookieStr.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    cookie = cookieStr;
                } else {
                    cookies.Add(cookieStr);
                }
            }

            return cookies;
        }
    }

}
