/*
 * Implements IHttpUtility for ASP.NET Core: it splits Cookie headers into name/value pairs by
 * hand, expands query strings through QueryHelpers into one pair per value, and passes URL
 * encoding and decoding to WebUtility.
 */
using LanlaTra.Utilities;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;

namespace JalveMex.Utilities
{
        public class AspNetCoreHttpUtility : IHttpUtility
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("AspNetCoreHttpUtility");

        private static readonly char[] CookieSplitChars = new[] { ';' };

        /// <summary>
        /// Splits on ';', trims, and cuts each entry at its first '=', so a value may itself hold
        /// '='. For example, "a=1; b;=x; c = 2" gives (a,"1"), (b,""), (c,"2"): "=x" is skipped
        /// because '=' is its first character. An entry of " =x" would instead yield an empty name,
        /// because the check runs on the untrimmed entry.
        /// </summary>
        public IReadOnlyList<ParsedNameValue> ParseCookieHeader(string cookieHeader)
        {
            // A null or empty header returns an empty array, never null.
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return Array.Empty<ParsedNameValue>();
            }

            var cookies = new List<ParsedNameValue>();
            try
            {
                var strCookies = cookieHeader.Split(CookieSplitChars, StringSplitOptions.RemoveEmptyEntries);

                int index = 0;
                while (index < strCookies.Length)
                {
                    var singleCookie = strCookies[index];
                    string currentName = singleCookie.Trim();
                    if (string.IsNullOrEmpty(currentName))
                    {
                        // whitespace-only entry
                        index++;
                        continue;
                    }

                    var firstNameValueSeparator = singleCookie.IndexOf("=", StringComparison.Ordinal);
                    if (firstNameValueSeparator != -1)
                    {
                        // first '=' found
                        if (firstNameValueSeparator != 0)
                        {
                            // cookie is not '=cookievalue'
                            cookies.Add(new ParsedNameValue(
                                    Name: singleCookie.Substring(startIndex: 0, length: firstNameValueSeparator).Trim(),
                                    Value: singleCookie.Substring(startIndex: firstNameValueSeparator + 1).Trim()));
                        }

                        // else ignore if first parse is '='
                    }
                    else
                    {
                        // cookie name only
                        cookies.Add(new ParsedNameValue(Name: currentName, Value: string.Empty));
                    }

                    index++;
                }
            }
            catch (Exception anyException)
            {
                // On failure the pairs parsed so far are still returned, and the log records only
                // the header's length, not its content.
                Logger.Warn(anyException, () => $"Could not parse cookie with a length of {cookieHeader.Length}.");
            }

            return cookies;
        }

        /// <summary>
        /// Null input, or any string that ParseNullableQuery maps to null, returns null rather than
        /// an empty list.
        /// </summary>
        public IReadOnlyList<ParsedNameValue> ParseQueryString(string queryString)
        {
            if (queryString == null)
            {
                return null;
            }

            var values = QueryHelpers.ParseNullableQuery(queryString);
            if (values == null)
            {
                return null;
            }

            var parsedQueryString = new List<ParsedNameValue>();
            foreach (var key in values.Keys)
            {
                // A repeated key yields one pair per value: "a=1&a=2" gives (a,"1") and (a,"2").
                foreach (var value in values[key])
                {
                    parsedQueryString.Add(new ParsedNameValue(key, value));
                }
            }

            return parsedQueryString;
        }

        /// <summary>
        /// WebUtility decodes '+' as a space, and UrlEncode writes spaces as '+'.
        /// </summary>
        public string UrlDecode(string encodedValue) => WebUtility.UrlDecode(encodedValue);

        public string UrlEncode(string value) => WebUtility.UrlEncode(value);
    }
  }
