/*
 * Holds the header names and the encoding marker used on team server HTTP requests. Its helpers
 * build a Base64 auth value and detect a Base64 header-encoding flag in a header collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer.Utilities
{
    public static class HttpUtil
    {
        public const string HeaderApplicationLanguage = "Application-Language";
        public const string HeaderApplicationName = "Application-Name";
        public const string HeaderApplicationPath = "Application-Path";
        public const string HeaderApplicationVersion = "Application-Version";
        public const string HeaderApiKey = "API-Key";
        public const string HeaderServerType = "Server-Type";
        public const string HeaderServerPath = "Server-Path";
        public const string HeaderServerName = "Server-Name";
        public const string HeaderAuthorization = "Authorization";
        public const string HeaderTraceHash = "Report-Hash";
        public const string HeaderAgentVersion = "X-Telrario-Agent";
        public const string HeaderCompressionHeader = "X-Telrario-Encoding";
        public const string HeaderEncoding = "X-Telrario-Header-Encoding";

        public const string EncodingBase64 = "Base64";

        public static string CreateAuthKey(string user, string serviceKey)
        {
            // Joins user and key with a colon, UTF-8 encodes the result and Base64s the bytes;
            // user "a" and key "b" give the bytes of "a:b", which encode to "YTpi".
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + serviceKey));
        }

        public static bool HasBase64EncodingHeader(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            foreach (var header in headers)
            {
                // The name comparison is ordinal and case-sensitive, so a header spelled in other
                // casing is skipped.
                if (header.Key != HeaderEncoding)
                {
                    continue;
                }

                // Only the first matching header's first value is checked: the method returns at
                // that header even when the value is not Base64, and an empty value list gives
                // false.
                var firstOrDefault = header.Value.FirstOrDefault();
                return firstOrDefault != null && firstOrDefault == EncodingBase64;
            }

            return false;
        }
    }
}
