using DalteNo.TeamServerMessages;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class AspnetCookieUtil
    {
        public const string SET_COOKIE_HEADER = "set-cookie";
        private static readonly char[] CookieHeaderSplitter = { ',' };

        private readonly Regex _sessionCookieRegex;

        public AspnetCookieUtil(string sessionCookieName, string formsAuthCookieName, string fedAuthCookieName)
        {
            var sb = new StringBuilder( @"^(");
            if (string.IsNullOrEmpty(sessionCookieName) == false)
            {
                sb.Append(Regex.Escape(sessionCookieName)).Append(@"|");
            }
            if (string.IsNullOrEmpty(formsAuthCookieName) == false)
            {
                sb.Append(Regex.Escape(formsAuthCookieName)).Append(@"|");
            }
            if (string.IsNullOrEmpty(fedAuthCookieName) == false)
            {
                sb.Append(Regex.Escape(fedAuthCookieName)).Append(@"|");
            }
            sb.Append(@"__RequestVerificationToken_.*)$");

            _sessionCookieRegex = new Regex(sb.ToString(), RegexOptions.Compiled);
        }

        public bool IsSessionCookie(string name)
        {
            return _sessionCookieRegex.IsMatch(name);
        }

        public static List<SetCookieHeader> GetAllCookies(ResponseDefinition response)
        {
            List<SetCookieHeader> cookies = null;

            if (response.ResponseHeaders == null)
            {
                return cookies;
            }

            foreach(var header in response.ResponseHeaders)
            {
                if(header.Name.ToLower() != SET_COOKIE_HEADER)
                {
                    continue;
                }

                var allCookies = SplitCookieString(header.Value);
                if(allCookies.Count > 0)
                {
                    SetCookieHeader setCookieHeader = null;

                    foreach(var cookie in allCookies)
                    {
                        var index = cookie.IndexOf('=');
                        if (index > 0 && index < cookie.Length)
                        {
                            var name = cookie.Substring(0, index);
                            var valueIndex = index + 1;
                            var value = cookie.Substring(valueIndex, cookie.Length - valueIndex);
                            if(setCookieHeader == null)
                            {
                                setCookieHeader = new SetCookieHeader(header);
                            }
                            setCookieHeader.Cookies.Add(new NameValuePair(name, value));
                        }
                    }

                    if(setCookieHeader != null)
                    {
                        if(cookies == null)
                        {
                            cookies = new List<SetCookieHeader>();
                        }
                        cookies.Add(setCookieHeader);
                    }
                }
            }

            return cookies;
        }

        /// <summary>
        /// Takes a Set-Cookie header value and turns it into a list of cookies.
        /// https://www.rfc-editor.org/rfc/rfc6265#section-4.1
        /// </summary>
        /// <param name="value">Set-Cookie header value</param>
        /// <returns>List of cookie strings</returns>
        private static List<string> SplitCookieString(string value)
        {
            // Set-Cookie header values can optionally include multiple cookies seperated by commas but can have
            // commas in parts of the cookier itself. For example a date looks like this "Expires=Wed, 16-May-2018 18:17:28 GMT"
            // so we need to do trickery to make sure we don't split values with commas in them.
            // Don't think there is a way to escape quotes and such for these values which make it hard to do work like this.
            
            var cookieStrings = value.Split(CookieHeaderSplitter, System.StringSplitOptions.RemoveEmptyEntries);
            
            var results = new List<string>();
            var mergedCookieValue = string.Empty;
            
            for (var i = 0; i < cookieStrings.Length; i++)
            {
                var cookie = cookieStrings[i];
                if (!string.IsNullOrEmpty(mergedCookieValue))
                {
                    // We need to check if we are in the middle of merging a cookie value

                    mergedCookieValue += cookie;
                    results.Add(mergedCookieValue);
                    mergedCookieValue = string.Empty;
                }
                else if (cookie.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Cookie value contains a comma. It has to be an expires value so save the current value
                    // for merging with the next split value

                    mergedCookieValue = cookie;
                }
                else
                {
                    // regular cookie value. just use it

                    results.Add(cookie);
                }

            }

            return results;
        }
    }
}
