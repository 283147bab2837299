/*
 * Turns a response's Set-Cookie headers into parsed cookies, each with a name, a value, a session
 * status and Secure/HttpOnly flags. ParseSetCookieHeaders selects the headers.
 * ParseCookiesFromHeaderValue splits each header value into single cookie strings, and
 * ParseSetCookieValue parses each one, asking the injected session detector about its name. All
 * three are lazy iterators, so no parsing happens until the caller enumerates.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules {
    public class CookieParser : ICookieParser {
        public const string SetCookieHeader = "set-cookie";
        private readonly ISessionCookieDetector _sessionCookieDetector;

        public CookieParser(ISessionCookieDetector sessionCookieDetector) {
            _sessionCookieDetector = sessionCookieDetector;
        }

        /// <summary>
        /// Header names match case-insensitively. ToList materialises the cookies so a header that
        /// yields none, for example because no piece contains '=', produces no SetCookieHeader.
        /// </summary>
        public IEnumerable<SetCookieHeader> ParseSetCookieHeaders(ResponseDefinition response) {
            foreach (TelrarioHttpHeader header in response.ResponseHeaders) {
                if (!string.Equals(header.Name, SetCookieHeader, System.StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                string setCookieValue = header.Value;
                List<ParsedCookie> cookies = ParseSetCookieValue(setCookieValue).ToList();
                if (cookies.Count > 0) {
                    yield return new SetCookieHeader(header, cookies);
                }
            }
        }

        private IEnumerable<ParsedCookie> ParseSetCookieValue(string setCookieValue) {
            foreach (string cookieValue in ParseCookiesFromHeaderValue(setCookieValue)) {
                string setCookieValuePrefix = "";
                // Text before the first ';' is the name=value pair and the rest holds the
                // attributes. With no ';', or one at position 0, the whole string is taken as the
                // pair.
                int index = cookieValue.IndexOf(';');
                string keyValue;

                if (index > 0) {
                    keyValue = cookieValue.Substring(0, index);
                    int valeStartIndex = index + 1;
                    setCookieValuePrefix = cookieValue.Substring(valeStartIndex, cookieValue.Length - valeStartIndex);
                } else {
                    keyValue = cookieValue;
                }

                int keyValueDelimiterIndex = keyValue.IndexOf('=');
                if (keyValueDelimiterIndex < 0) {
                    continue;
                }

                // The '=' index lies inside keyValue, a prefix of cookieValue, so slicing
                // cookieValue gives the same result: ' SID=abc; Secure' yields name 'SID' and
                // value 'abc'.
                string name = cookieValue.Substring(0, keyValueDelimiterIndex).Trim();
                int keyValueLengthIndex = keyValueDelimiterIndex + 1;
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }

                string value = cookieValue.Substring(keyValueLengthIndex, keyValue.Length - keyValueLengthIndex).Trim();
                ParsedCookie cookie = new ParsedCookie {
                                                           Name = name,
                                                           Value = value,
                                                           IsSession = _sessionCookieDetector.IsSessionCookie(name)
                                                       };
                // Only Secure and HttpOnly are recognised, trimmed and compared
                // case-insensitively; other attributes such as Path are ignored.
                if (!string.IsNullOrEmpty(setCookieValuePrefix)) {
                    string[] setCookieParameters = setCookieValuePrefix.Split(_semicolon, System.StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < setCookieParameters.Length; i++) {
                        string parameter = setCookieParameters[i].Trim();
                        if (string.Equals("secure", parameter, System.StringComparison.OrdinalIgnoreCase)) {
                            cookie.HasSecureFlag = true;
                        }
                        else if (string.Equals("httponly", parameter, System.StringComparison.OrdinalIgnoreCase)){
                            cookie.HasHttpOnlyFlag = true;
                        }
                    }
                }

                yield return cookie;
            }
        }

        private static readonly char[] _comma = { ',' };
        private static readonly char[] _semicolon = { ';' };

        /// <summary>
        /// Splitting on ',' also cuts Expires dates, so a part containing 'expires=' is held and
        /// joined to the next part without the comma. For example, 'a=1; Expires=Wed' and ' 21 Oct
        /// 2015 07:28:00 GMT' become one string, while a later ' b=2' is yielded alone.
        /// </summary>
        private static IEnumerable<string> ParseCookiesFromHeaderValue(string headerValue) {
            string[] parts = headerValue.Split(_comma, System.StringSplitOptions.RemoveEmptyEntries);
            string result = string.Empty;
            for (int i = 0; i < parts.Length; i++) {
                string part = parts[i];
                if (!string.IsNullOrEmpty(result)) {
                    result += part;
                    yield return result;
                    result = string.Empty;
                    continue;
                }

                if (part.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    result = part;
                    continue;
                }

                yield return part;
            }
        }
    }
}
