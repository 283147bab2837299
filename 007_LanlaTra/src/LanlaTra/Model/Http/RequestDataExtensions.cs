/*
 * Helper methods for requests. They decide whether a request is static by its file extension or
 * its Accept header, choose a text encoding from a content type, and map a server protocol string
 * to an HTTP version.
 */
using System;
using System.Net.Mime;
using System.Text;

namespace LanlaTra.Model.Http
{
    public static class RequestDataExtensions
    {
        public static bool IsStaticRequest(this RequestData data)
        {
            if (ResponseDefinition.IsFileExtensionForSafeFileType(data.Uri))
            {
                return true;
            }

            var acceptContentType = data.GetHeaderValue("Accept");
            if (acceptContentType != null)
            {
                return acceptContentType.Length >= 1 && !acceptContentType.StartsWith("*/*") &&
                       IsMediaContentType(acceptContentType);
            }

            return false;
        }

        private static bool IsMediaContentType(string contentType)
        {
            return
                contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                contentType.StartsWith("text/css", StringComparison.OrdinalIgnoreCase) ||
                contentType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every failure path falls back to UTF-8: null or empty input, a value ending in "utf-8",
        /// a content type that cannot be parsed, a missing charset, or a charset name that
        /// Encoding.GetEncoding rejects. For example, "text/plain; charset=iso-8859-1" yields that
        /// encoding.
        /// </summary>
        public static Encoding GetEncodingFromContentType(string contentType)
        {
            if (contentType == null || string.IsNullOrEmpty(contentType) ||
                contentType.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8;
            }

            string charSet = null;

            try
            {
                var contentTypeObj = new ContentType(contentType);
                charSet = contentTypeObj.CharSet;
            }
            catch (ArgumentNullException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }

            if (string.IsNullOrEmpty(charSet))
            {
                return Encoding.UTF8;
            }

            try
            {
                return Encoding.GetEncoding(charSet);
            }
            catch (ArgumentException)
            {
            }

            return Encoding.UTF8;
        }
        
        public static string GetVersionFromServerProtocol(string protocol)
        {
            // Matching is exact and case-sensitive. "HTTP/2" and "HTTP/2.0" both give "2.0", and
            // anything unrecognized, including null, gives "1.1".
            return protocol switch
            {
                "HTTP/0.9" => "0.9",
                "HTTP/1.0" => "1.0",
                "HTTP/1.1" => "1.1",
                "HTTP/2.0" => "2.0",
                "HTTP/2" => "2.0",
                _ => "1.1"
            };
        }
    }
}
