using System;
using System.Collections.Generic;
using System.Web;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors;
using LanlaTra.Utilities;

namespace LanlaTraNetFramework.Utilities
{
    // https://referencesource.microsoft.com/#System.Web/HttpUtility.cs
    public class HttpUtilityWrap : IHttpUtility
    {
        private static readonly char[] SemiColonDelimiter = { ';' };

        private static readonly List<NameValuePair> Empty = new List<NameValuePair>();

        /// <summary>
        /// Splits the cookie string and returns a list of name value pairs
        /// </summary>
        /// <param name="cookieHeader">The cookie value to be parsed.</param>
        /// <returns></returns>
        public List<NameValuePair> ParseCookieHeader(string cookieHeader)
        {
            // Returns the shared Empty list, so callers must not add to the list they get for a
            // null or empty header.
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return Empty;
            }

            var splitCookies = new List<NameValuePair>();

            try
            {
                // Semicolons are the only separator. A value that contains a semicolon gets split
                // into separate pairs.
                var cookies = cookieHeader.Split(SemiColonDelimiter, StringSplitOptions.RemoveEmptyEntries);
                foreach (var cookie in cookies)
                {
                    var trimmedCookie = cookie.Trim();
                    if (string.IsNullOrEmpty(trimmedCookie))
                    {
                        continue;
                    }
                    // Searches the untrimmed segment, so index is relative to cookie and not to
                    // trimmedCookie. A segment like " =x" gives an index of 1 and an empty name.
                    var index = cookie.IndexOf("=", StringComparison.Ordinal);
                    if (index == -1)
                    {
                        // cookie name with no value
                        // we skip empty cookie names since they are an edge case
                        if (!string.IsNullOrEmpty(trimmedCookie))
                        {
                            splitCookies.Add(new NameValuePair(trimmedCookie, string.Empty));
                        }

                        continue;
                    }

                    // skip empty cookie names since they are an edge case
                    if (index == 0)
                    {
                        continue;
                    }

                    // The index is 0 based, so the Name part is the current index position and the Value is the next position
                    splitCookies.Add(new NameValuePair(
                                         cookie.Substring(0, index).Trim(),
                                         cookie.Substring(index + 1).Trim()
                                     ));
                }
            }
            catch (Exception e)
            {
                Logging.LogError($"Could not parse cookie with a length of {cookieHeader.Length}.  Error: {e}");
            }

            return splitCookies;
        }

        /// <summary>
        /// Splits the query string and returns a list of name value pairs
        /// </summary>
        /// <param name="queryString">The query string to be parsed.</param>
        /// <returns></returns>
        public List<NameValuePair> ParseQueryString(string queryString)
        {
            // .NET Core has the HttpUtility namespace built into the framework, so we wrap the
            // dependency to share code with .NET FW.  IHttpUtility allows us to wrap .NET's HttpUtility
            // for Core.  Since we have a built in dependency with FW, we can use it directly here.
            if (string.IsNullOrEmpty(queryString))
            {
                // Unlike ParseCookieHeader, this returns null and not an empty list, so callers
                // need to check for null.
                return null;
            }

            System.Collections.Specialized.NameValueCollection collection;
            // Keeps the framework's parsing outside the agent's own instrumentation.
            using (new ProtectScopeHelper())
            {
                collection = HttpUtility.ParseQueryString(queryString);
            }

            if (collection == null)
            {
                return null;
            }

            var parameterList = new List<NameValuePair>();
            for (var i = 0; i < collection.Count; i++)
            {
                // GetValues returns each value of a repeated key separately: "a=1&a=2" becomes
                // (a,1) and (a,2). A value that itself holds a comma stays whole.
                var name = collection.AllKeys[i];
                var values = collection.GetValues(i);
                for (var index = 0; index < values.Length; index++)
                {
                    parameterList.Add(new NameValuePair(name, values[index]));
                }
            }

            return parameterList;
        }

        public string UrlDecode(string encodedValue)
        {
            return HttpUtility.UrlDecode(encodedValue);
        }

        public string UrlEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }
    }
}
