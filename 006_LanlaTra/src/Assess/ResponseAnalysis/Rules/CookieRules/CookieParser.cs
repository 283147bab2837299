/*
 * Turns a response's Set-Cookie headers into parsed cookies, each with a name, the value before
 * the first ';', a session mark and the Secure and HttpOnly flags. ParseSetCookieHeaders picks
 * headers by name. ParseSetCookieValue splits each header value into single cookies through
 * ParseCookiesFromHeaderValue and parses each one, and the injected detector supplies the session
 * mark from the name. A header that yields no cookie is left out, so each returned SetCookieHeader
 * holds at least one cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
    public class CookieParser : ICookieParser
    {
        /// <summary>
        /// Header names are compared to this case-insensitively, so "Set-Cookie" and "SET-COOKIE"
        /// both match.
        /// </summary>
        public const string SetCookieHeader = "set-cookie";

        private static readonly char[] _comma = new char[] { ',' };
        private static readonly char[] _semicolon = new char[] { ';' };
        private readonly ISessionCookieDetector _sessionCookieDetector;

        public CookieParser(ISessionCookieDetector sessionCookieDetector)
        {
            _sessionCookieDetector = sessionCookieDetector;
        }

        public IEnumerable<SetCookieHeader> ParseSetCookieHeaders(Model.ResponseDefinition response)
        {
            foreach (var header in response.ResponseHeaders)
            {
                if (string.Equals(header.Name, SetCookieHeader, StringComparison.OrdinalIgnoreCase))
                {
                    var setCookieValue = header.Value;

                    // The list lets the count check and the new SetCookieHeader share one parse of
                    // the value.
                    var parsedCookies = ParseSetCookieValue(setCookieValue).ToList();

                    if (parsedCookies.Count > 0)
                    {
                        yield return new SetCookieHeader(header, parsedCookies);
                    }
                }
            }
        }

        private IEnumerable<ParsedCookie> ParseSetCookieValue(string setCookieValue)
        {
            var cookieValues = ParseCookiesFromHeaderValue(setCookieValue);
            foreach (var cookieValue in cookieValues)
            {

                // Parse the cookie name (which is before the first '='):
                var nameValueSplit = cookieValue.IndexOf('=');

                // If the set-cookie doesn't have a '=' or is at the first index then it's not a cookie (it needs a name), so just go to the next loop.
                if (nameValueSplit <= 0 || nameValueSplit >= cookieValue.Length)
                {
                    // For "=abc" the index is 0 and for "HttpOnly" it is -1, so both pieces are
                    // skipped as having no name.
                    continue;
                }

                var name = cookieValue.Substring(0, nameValueSplit);

                // Get the part of the value after the '=':
                var valueStartIndex = nameValueSplit + 1;
                var cookieValueAfter = cookieValue.Substring(valueStartIndex, cookieValue.Length - valueStartIndex);

                // An empty value is skipped
                if (string.IsNullOrEmpty(cookieValueAfter))
                {
                    // For "a=" the text after '=' is empty and the cookie is dropped, while
                    // "a=;Secure" is kept with an empty value.
                    continue;
                }

                // Parse the value (which is before the first ';'):
                var nameValueSplitParts = cookieValueAfter.Split(_semicolon, StringSplitOptions.None);

                // Split returns at least one element, so index 0 exists; for "abc; Path=/; Secure"
                // the value is "abc" and the other parts are attributes.
                var valuePart = nameValueSplitParts[0];

                var parsedCookie = new ParsedCookie()
                {
                    Name = name,
                    Value = valuePart,
                    IsSession = _sessionCookieDetector.IsSessionCookie(name),
                };

                // Iterate over the remaining items looking for 'secure' and 'httponly'
                for (var i = 1; i < nameValueSplitParts.Length; i++)
                {
                    // Attributes are trimmed and compared whole, so " Secure" sets the flag while
                    // attributes that carry '=', such as "Path=/", are ignored.
                    var part = nameValueSplitParts[i].Trim();
                    if (string.Equals("secure", part, StringComparison.OrdinalIgnoreCase))
                    {
                        parsedCookie.HasSecureFlag = true;
                    }
                    else if (string.Equals("httponly", part, StringComparison.OrdinalIgnoreCase))
                    {
                        parsedCookie.HasHttpOnlyFlag = true;
                    }
                }

                yield return parsedCookie;
            }
        }

        /// <summary>
        /// Splits a header value on commas, but a piece that contains "expires=" is held and joined
        /// to the next piece, because an expiry date can itself hold a comma. For "a=1; expires=X,
        /// Y, b=2" the pieces are "a=1; expires=X", " Y" and " b=2". They yield "a=1; expires=X Y"
        /// and " b=2", and the comma used for splitting is not put back.
        /// </summary>
        private static IEnumerable<string> ParseCookiesFromHeaderValue(string headerValue)
        {
            var cookieValues = headerValue.Split(_comma, StringSplitOptions.RemoveEmptyEntries);
            var temp = string.Empty;
            foreach (var cookieValue in cookieValues)
            {
                if (!string.IsNullOrEmpty(temp))
                {
                    temp += cookieValue;
                    yield return temp;
                    temp = string.Empty;
                }
                else if (cookieValue.IndexOf("expires=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    temp = cookieValue;
                }
                else
                {
                    yield return cookieValue;
                }
            }
        }
    }
}
