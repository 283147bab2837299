using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using DalteNo.SensorsMessages;

    /// <summary>
    /// typed class to hold cookie headers and their cookies
    /// </summary>
    public class SetCookieHeader
    {
        public TelrarioHttpHeader Header { get; }

        public List<NameValuePair> Cookies { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetCookieHeader"/> class.
        /// </summary>
        /// <param name="header"></param>
        public SetCookieHeader(TelrarioHttpHeader header)
        {
            this.Header = header;
            this.Cookies = new();
        }
    }

    /// <summary>
    /// utility class with functions to extract and parse set-cookie headers in a response
    /// </summary>
    public static class AspnetCookieUtil
    {
        /// <summary>
        /// Gets the key for the string Set-Cookie, which is sent from servers.
        /// </summary>
        public const string SET_COOKIE_HEADER = "set-cookie";

        /// <summary>
        /// Cookie names starting with one of these prefixes count as session cookies; the match is
        /// case-sensitive and anchored only at the start, so longer names with the prefix also
        /// match.
        /// </summary>
        private static readonly Regex _regexSessionCookie =
            new Regex(
                "^(ASP.NET_SessionId|.ASPXFORMSAUTH|FedAuth|__RequestVerificationToken_?)",
                RegexOptions.Compiled);

        private static readonly char[] _comma = new char[] { ',' };

        /// <summary>
        /// Returns the set-cookie headers of the response that hold session cookies.
        /// </summary>
        /// <param name="response">ResponseDefinition object</param>
        /// <returns>list of SetCookieHeader with their session cookies, or null</returns>
        public static List<SetCookieHeader> GetSessionCookies(ResponseDefinition response)
        {
            List<SetCookieHeader> cookieList = null;

            foreach (TelrarioHttpHeader header in response.ResponseHeaders)
            {
                // Header names are compared lowercased, so any casing of Set-Cookie is accepted.
                if (header.Name.ToLower() == SET_COOKIE_HEADER)
                {
                    var cookies = ParseCookiesFromHeaderValue(header.Value);
                    if (cookies.Count > 0)
                    {
                        SetCookieHeader newCookieHeader = null;

                        foreach (string cookie in cookies)
                        {
                            // A cookie without '=' or with '=' at index 0 (empty name) is skipped.
                            int separatorIndex = cookie.IndexOf('=');
                            if (separatorIndex > 0 && separatorIndex < cookie.Length)
                            {
                                string cookieName  = cookie.Substring(0, separatorIndex).TrimStart();
                                int valueStart = separatorIndex + 1;
                                // The value keeps everything after the first '=', attributes
                                // included, e.g. "ASP.NET_SessionId=abc; path=/; HttpOnly" gives
                                // "abc; path=/; HttpOnly", which the flag rules then inspect.
                                string cookieValue = cookie.Substring(valueStart, cookie.Length - valueStart);
                                if (_regexSessionCookie.Match(cookieName).Success)
                                {
                                    if (newCookieHeader == null)
                                    {
                                        // One SetCookieHeader is made per header, and only once a
                                        // session cookie is found in it.
                                        newCookieHeader = new SetCookieHeader(header);
                                    }

                                    newCookieHeader.Cookies.Add(new NameValuePair(cookieName, cookieValue));
                                }
                            }
                        }

                        // only add the Cookie if it has cookies
                        if (newCookieHeader != null)
                        {
                            if (cookieList == null)
                            {
                                cookieList = new();
                            }

                            cookieList.Add(newCookieHeader);
                        }
                    }
                }
            }

            // Null, not an empty list, when no header held a session cookie; callers must handle
            // null.
            return cookieList;
        }

        /// <summary>
        /// parse the cookies from a header value
        /// header value is 'cookie=value; Path=/; HttpOnly'
        /// </summary>
        /// <param name="headerValue">value of the set-cookie header</param>
        /// <returns>list of cookies in the form of 'cookie=value'</returns>
        private static List<string> ParseCookiesFromHeaderValue(string headerValue)
        {
            // split on comma first
            var splitCookies = headerValue.Split(_comma, System.StringSplitOptions.RemoveEmptyEntries);

            // Empty pieces between commas are dropped by the split before stitching.
            List <string> cookies = new();

            // stitch together comma separated part for cookies that have an expire date
            string concatValue = string.Empty;
            foreach (var splitCookie in splitCookies)
            {
                // A piece after an "expires=" piece is glued back without the comma, e.g. "a=1;
                // expires=Wed" + " 01 Jan" gives "a=1; expires=Wed 01 Jan". A trailing "expires="
                // piece with no successor is dropped.
                if (!string.IsNullOrEmpty(concatValue))
                {
                    concatValue += splitCookie;
                    cookies.Add(concatValue);
                    concatValue = string.Empty;
                }
                else if (splitCookie.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // mark concat value to rejoin with next comma
                    concatValue = splitCookie;
                }
                else
                {
                    cookies.Add(splitCookie);
                }
            }

            return cookies;
        }
    }
}
