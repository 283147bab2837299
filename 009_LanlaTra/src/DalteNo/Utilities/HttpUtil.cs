using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DalteNo.Utilities
{
    public static class HttpUtil
    {
		public const string HEADER_APPLICATION_LANGUAGE = "Application-Language";
        public const string HEADER_APPLICATION_NAME = "Application-Name";
		public const string HEADER_APPLICATION_PATH = "Application-Path";
        public const string HEADER_APPLICATION_VERSION = "Application-Version";
        public const string HEADER_API_KEY = "API-Key";
        public const string HEADER_SERVER_TYPE = "Server-Type";
		public const string HEADER_SERVER_PATH = "Server-Path";
        public const string HEADER_SERVER_NAME = "Server-Name";
        public const string HEADER_AUTHORIZATION = "Authorization";
        public const string HEADER_TRACE_HASH = "Report-Hash";
        public const string HEADER_AGENT_VERSION = "X-Telrario-Agent";
        public const string HEADER_COMPRESSION_HEADER = "X-Telrario-Encoding";
        public const string HEADER_ENCODING = "X-Telrario-Header-Encoding";
        public const string ENCODING_BASE64 = "Base64";

        /// <summary>
        /// Creates the string that should be set to the Authorization HTTP header.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="serviceKey"></param>
        /// <returns></returns>
        public static string CreateAuthKey(string user, string serviceKey)
        {
            // Joins user and key as "user:key" and Base64-encodes the result, e.g. "a" and "b"
            // become "YTpi".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + serviceKey));
        }

        /// <summary>
        /// Checks if the headers have a "X-Telrario-Header-Encoding: Base64" key.
        /// </summary>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static bool HasBase64EncodingHeader(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            // The key match is case-sensitive. The first header named X-Telrario-Header-Encoding
            // decides the result, and later duplicates are ignored.
            foreach (var header in headers)
            {
                if (header.Key != HEADER_ENCODING) continue;

                // Only the first value of that header is checked, and it must equal "Base64"
                // exactly.
                var encoding = header.Value.FirstOrDefault();

                return encoding != null && encoding == ENCODING_BASE64;
            }

            return false;
        }
    }
}
