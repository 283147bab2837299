using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Protect;
using LanlaTra.Utilities;

namespace LanlaTraNetFramework.Utilities
{
    public class HttpUtilityWrap : IHttpUtility
    {
        private static readonly char[] CookieDelimiter = new[] { ';' };
        /// <summary>
        /// Shared empty list returned for a null or empty header; callers that add to it would
        /// affect every later call.
        /// </summary>
        private static readonly List<NameValuePair> _cookies = new List<NameValuePair>();

        /// <summary>
        /// Parses a cookie header into collection of name value pair
        /// </summary>
        /// <param name="cookieHeader">Cookie Header</param>
        /// <returns>Collection of name value pair</returns>
        public List<NameValuePair> ParseCookieHeader(string cookieHeader)
        {
            if (string.IsNullOrEmpty(cookieHeader))
            {
                return _cookies;
            }

            List<NameValuePair> cookieValues = new List<NameValuePair>();
            try
            {
                // Empty entries such as ";;" are dropped by the split.
                string[] cookies = cookieHeader.Split(CookieDelimiter, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0, l = cookies.Length; i < l; ++i)
                {
                    string rawCookieString = cookies[i];
                    string cookieName = rawCookieString.Trim();

                    if (!string.IsNullOrEmpty(cookieName))
                    {
                        // Splits on the first '=' only, so a value may itself contain '='; "a=b=c"
                        // gives name "a", value "b=c".
                        int index = rawCookieString.IndexOf("=", StringComparison.Ordinal);
                        if (index == -1)
                        {
                            if (!string.IsNullOrEmpty(cookieName))
                            {
                                cookieValues.Add(new NameValuePair(cookieName, string.Empty));
                            }
                        }
                        else if (index != 0)
                        {
                            cookieValues.Add(new NameValuePair(rawCookieString.Substring(0, index).Trim(), rawCookieString.Substring(index + 1).Trim()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(string.Format("Could not parse cookie with a length of {0}.  Error: {1}", cookieHeader.Length, e));
            }
            return cookieValues;
        }

        /// <summary>
        ///  Parses the specified query string into a NameValueCollection using UTF8 encoding.
        /// </summary>
        /// <param name="queryString">URL-encoded query string to be parsed. </param>
        /// <returns>List of name value pair</returns>
        public List<NameValuePair> ParseQueryString(string queryString)
        {
            // Returns null, not an empty list, for null or empty input.
            if (string.IsNullOrEmpty(queryString))
            {
                return null;
            }
            NameValueCollection collection;
            // Runs the framework parser inside the protect scope.
            using (new ProtectScopeHelper())
            {
                collection = HttpUtility.ParseQueryString(queryString);
            }
            if (collection == null)
            {
                return null;
            }
            var nameValues = new List<NameValuePair>();
            for (int i = 0; i < collection.Count; i++)
            {
                string key = collection.AllKeys[i];
                // GetValues returns each value of a repeated key separately, so "a=1&a=2" becomes two
                // pairs; a value that itself contains a comma stays whole.
                var values = collection.GetValues(i);
                for (int j = 0; j < values.Length; j++)
                {
                    nameValues.Add(new NameValuePair(key, values[j]));
                }
            }
            return nameValues;
        }

        /// <summary>
        /// Decodes a URL-encoded string.
        /// </summary>
        /// <param name="encodedValue">URL-encoded string to decode.</param>
        /// <returns>Decoded string.</returns>
        public string UrlDecode(string encodedValue)
        {
            return HttpUtility.UrlDecode(encodedValue);
        }

        /// <summary>
        /// Encodes a URL Encoded String.
        /// </summary>
        /// <param name="value">String value.</param>
        public string UrlEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }
    }
}
