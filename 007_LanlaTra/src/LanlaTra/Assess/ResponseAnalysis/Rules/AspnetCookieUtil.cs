/*
 * Recognises ASP.NET session, authentication and anti-forgery cookie names, and extracts
 * name/value pairs from a response's set-cookie headers. The constructor compiles one anchored
 * alternation regex from the names it is given. GetAllCookies walks the headers, uses
 * ParseCookiesFromHeaderValue to split each value into cookie strings, and groups the resulting
 * pairs per header into SetCookieHeader objects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public class AspnetCookieUtil 
    {
        public const string SetCookieHeader = "set-cookie";

        static readonly char[] _comma = { ',' };

        readonly Regex _regexSessionCookie;

        public AspnetCookieUtil(string sessionCookieName, string formsAuthCookieName, string fedAuthCookieName)
        {
            // Builds an exact, case-sensitive match. With ASP.NET_SessionId, .ASPXFORMSAUTH and
            // FedAuth the pattern is
            // ^(ASP\.NET_SessionId|\.ASPXFORMSAUTH|FedAuth|__RequestVerificationToken_.*)$, so
            // "FedAuth" matches but "FedAuth1" does not. Null or empty names are left out, and the
            // anti-forgery prefix is always appended, so the group is never empty.
            var builder = new StringBuilder("^(");
            if (!string.IsNullOrEmpty(sessionCookieName))
            {
                builder.Append(Regex.Escape(sessionCookieName)).Append("|");
            }
            if (!string.IsNullOrEmpty(formsAuthCookieName))
            {
                builder.Append(Regex.Escape(formsAuthCookieName)).Append("|");
            }
            if (!string.IsNullOrEmpty(fedAuthCookieName))
            {
                builder.Append(Regex.Escape(fedAuthCookieName)).Append("|");
            }
            builder.Append("__RequestVerificationToken_.*)$");
            _regexSessionCookie = new Regex(builder.ToString(), RegexOptions.Compiled);
        }

        public bool IsSessionCookie(string name)
        {
            return _regexSessionCookie.IsMatch(name);
        }

        /// <summary>
        /// Returns null rather than an empty list when no set-cookie header yields a cookie. A
        /// header whose fragments all lack a usable name is dropped instead of being added with no
        /// cookies.
        /// </summary>
        public static List<SetCookieHeader> GetAllCookies(ResponseDefinition response)
        {
            // Build a list of set-cookie(s) for this response.
            List<SetCookieHeader> responseCookies = null;
            foreach (var header in response.ResponseHeaders)
            {
                // Header names are compared lower-cased, so "Set-Cookie" and "SET-COOKIE" both
                // count.
                if (header.Name.ToLower() != SetCookieHeader)
                {
                    continue;
                }
                // set-cookie header value may contain multiple cookies
                var cookieStrings = ParseCookiesFromHeaderValue(header.Value);
                SetCookieHeader setCookieHeader = null;
                // Iterate the cookie strings (in set-cookie header value)
                foreach (string cookieString in cookieStrings)
                {
                    var valueStart = cookieString.IndexOf('=');
                    // Skips fragments that have no '=' and fragments with an empty name, where '='
                    // is at index 0.
                    if (valueStart <= 0 || valueStart >= cookieString.Length)
                    {
                        continue;
                    }
                    var cookieName = cookieString.Substring(0, valueStart);//The entire cookie field up to the first '=' is the cookie name
                    var valueIndex = valueStart + 1;
                    // Attributes are not split off, so for "id=42; Path=/" the name is "id" and
                    // the value is "42; Path=/".
                    var cookieValue = cookieString.Substring(valueIndex, cookieString.Length - valueIndex);//everything after the first '=' is the cookie value
                    if (setCookieHeader == null)
                    {
                        setCookieHeader = new SetCookieHeader(header);
                    }
                    setCookieHeader.Cookies.Add(new NameValuePair(cookieName, cookieValue));
                }
                if (setCookieHeader != null)
                {
                    if (responseCookies == null)
                    {
                        responseCookies = new List<SetCookieHeader>();
                    }
                    responseCookies.Add(setCookieHeader);
                }
            }
            return responseCookies;
        }


        /// <summary>
        /// Splitting on commas also cuts Expires dates such as "Expires=Wed, 21 Oct ..." in two. A
        /// fragment containing expires= is held and joined to the next fragment, without the comma,
        /// so the date stays in one cookie string. If the last fragment contains expires=, it is
        /// discarded.
        /// </summary>
        private static List<string> ParseCookiesFromHeaderValue(string headerValue)
        {
            var cookieStrings = headerValue.Split(_comma, StringSplitOptions.RemoveEmptyEntries);
            var cookies = new List<string>();
            string cookiePrefix = string.Empty;
            // iterate over these separated strings (commas split). If we get some that don't look like
            // legitimate cookies, reconstitute them (multiple commas?)
            foreach (var str in cookieStrings)
            {
                if (!string.IsNullOrEmpty(cookiePrefix))
                {
                    cookiePrefix += str;
                    cookies.Add(cookiePrefix);
                    cookiePrefix = string.Empty;
                    continue;
                }

                // Case-insensitive, so "Expires=" is treated as a date fragment like "expires=".
                if (str.IndexOf("expires=", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    cookies.Add(str);
                }
                else
                {
                    cookiePrefix = str;
                }
            }
            return cookies;
        }
    }
}
