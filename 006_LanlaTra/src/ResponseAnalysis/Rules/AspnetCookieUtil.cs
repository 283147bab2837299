using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.SensorsMessages;

namespace LanlaTra.ResponseAnalysis.Rules
{
    /// <summary>
    /// This is a utility object containing logic used in rules that apply to aspnet cookies.
    /// </summary>
    public class AspnetCookieUtil
    {
        private readonly Regex _regexSessionCookie;

        public const string SET_COOKIE_HEADER = "set-cookie";

        public AspnetCookieUtil(string sessionCookieName, string formsAuthCookieName, string fedAuthCookieName)
        {
            // The pattern is anchored at both ends, so a cookie matches only when its whole name
            // equals one of the configured names or starts with __RequestVerificationToken_. Each
            // configured name is escaped and followed by a bar, so the token alternative always
            // closes the group.
            var sb = new StringBuilder("^(");
            if (!string.IsNullOrEmpty(sessionCookieName))
            {
                // Escaping keeps dots or other regex characters in a configured name literal;
                // "ASP.NET_SessionId" must not also match "ASPXNET_SessionId".
                sb.Append(Regex.Escape(sessionCookieName)).Append("|");
            }

            if (!string.IsNullOrEmpty(formsAuthCookieName))
            {
                sb.Append(Regex.Escape(formsAuthCookieName)).Append("|");
            }

            if (!string.IsNullOrEmpty(fedAuthCookieName))
            {
                sb.Append(Regex.Escape(fedAuthCookieName)).Append("|");
            }

            //regardless if others were found, we always check for these forms of session tokens
            sb.Append(@"__RequestVerificationToken_.*)$");

            // For example, with names "A" and "B" and no third name, the pattern is
            // ^(A|B|__RequestVerificationToken_.*)$.
            _regexSessionCookie = new Regex(sb.ToString(), RegexOptions.Compiled);
        }

        /// <summary>
        /// Checks to see if given cookie name is a session cookie for the given application
        /// </summary>
        /// <param name="name">A valid cookie name</param>
        /// <returns></returns>
        public bool IsSessionCookie(string name)
        {
            // Matching is case-sensitive because no IgnoreCase option is set. A null name makes
            // IsMatch throw.
            return _regexSessionCookie.IsMatch(name);
        }

        /// <summary>
        /// Parses all set-cookie header values from the given response.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static List<SetCookieHeader> GetAllCookies(ResponseDefinition response)
        {
            // This stays null, and null is returned, when the response has no set-cookie header
            // holding a parsable cookie. Callers must handle null rather than an empty list.
            List<SetCookieHeader> setHeaderList = null;
            foreach (var header in response.ResponseHeaders)
            {
                // Header names are compared case-insensitively by lowering them against the
                // lowercase constant.
                if (header.Name.ToLower() == SET_COOKIE_HEADER)
                {
                    var cookieList = ParseCookiesFromHeaderValue(header.Value);
                    if (cookieList.Count > 0)
                    {
                        SetCookieHeader currentSetCookieHeader = null;
                        foreach (var unparsedCookie in cookieList)
                        {
                            var indexOfEq = unparsedCookie.IndexOf('=');
                            // An index of 0 (an empty name) or -1 (no equals sign) skips the part.
                            // The second test is always true for a found index. "a=b=c" splits at
                            // the first equals sign into name "a" and value "b=c".
                            if (indexOfEq > 0 && indexOfEq < unparsedCookie.Length)
                            {
                                string name = unparsedCookie.Substring(0, indexOfEq);
                                int start = indexOfEq + 1;
                                string value = unparsedCookie.Substring(start, unparsedCookie.Length - start);

                                if (currentSetCookieHeader == null)
                                {
                                    // The wrapper is created lazily, so a header whose parts all
                                    // fail to parse adds nothing to the result.
                                    currentSetCookieHeader = new SetCookieHeader(header);
                                }
                                currentSetCookieHeader.Cookies.Add(new DalteNo.TeamServerMessages.NameValuePair(name, value));
                            }
                        }

                        if (currentSetCookieHeader != null)
                        {
                            if (setHeaderList == null)
                            {
                                setHeaderList = new List<SetCookieHeader>();
                            }
                            setHeaderList.Add(currentSetCookieHeader);
                        }
                    }
                }
            }
            return setHeaderList;
        }

        private static readonly char[] _comma = new[] { ',' };

        /// <summary>
        /// Parses all of the cookies off of the header value.
        /// Note: http cookie unparsed header value can look like this: "cookie1=value1, cookie2=value2"
        ///       or it can look like: "cookie1=thekey=thevalue, expires=... blah blah blah, cookie2=value2"
        /// </summary>
        /// <param name="headerValue"></param>
        /// <returns></returns>
        private static List<string> ParseCookiesFromHeaderValue(string headerValue)
        {
            // Splitting on commas also cuts through expiry dates such as "Wed, 21 Oct", so pieces
            // are rejoined below. Empty pieces are dropped.
            var endOfCookieToken = headerValue.Split(_comma, System.StringSplitOptions.RemoveEmptyEntries);
            var cookieList = new List<string>();
            string partialCookieBuilder = string.Empty;
            foreach (var part in endOfCookieToken)
            {
                if (!string.IsNullOrEmpty(partialCookieBuilder))
                { //we already found first half of a cookie, so concat the second half on and move on
                    // The pieces are joined with no comma between them, so the rejoined text is
                    // not the original header text.
                    partialCookieBuilder += part;
                    cookieList.Add(partialCookieBuilder);
                    partialCookieBuilder = string.Empty;
                }
                else if (part.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0)
                { //if the split token contains expires, then the other half is in the rest of the string
                    partialCookieBuilder = part;
                }
                else
                { //wasn't a partial cookie, so just add it to the result
                    cookieList.Add(part);
                }
            }
            return cookieList;
        }
    }
}
