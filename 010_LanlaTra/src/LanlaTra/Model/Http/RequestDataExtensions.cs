/*
 * Classifies requests and parses header values. A request counts as static from its URI file
 * extension or from its Accept header. An encoding is chosen from the Content-Type charset,
 * falling back to UTF-8. A server protocol string is mapped to a version number.
 */
using System;
using System.Net.Http.Headers;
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

            string accept = data.GetHeaderValue("Accept");
            if (accept != null)
            {
                if (string.IsNullOrEmpty(accept))
                {
                    accept = "*/*";
                }

                if (accept.Length >= 1 && accept.StartsWith("*/*"))
                {
                    return false;
                }

                return IsMediaContentType(accept);
            }

            return false;
        }

        private static bool IsMediaContentType(string contentType)
        {
            return contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                   contentType.StartsWith("text/css", StringComparison.OrdinalIgnoreCase) ||
                   contentType.StartsWith("text/javascript", StringComparison.OrdinalIgnoreCase);
        }

        public static Encoding GetEncodingFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8;
            }

            // This handles the common "...; charset=utf-8" ending without parsing the header.
            if (contentType.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8;
            }

            // If ContentType rejects a malformed header, t stays null and the method returns
            // UTF-8.
            string t = null;
            try
            {
                t = new ContentType(contentType).CharSet;
            }
            catch (ArgumentNullException) { }
            catch (ArgumentException) {}
            catch (FormatException) {}

            if (string.IsNullOrEmpty(t))
            {
                return Encoding.UTF8;
            }

            // An unknown charset name makes GetEncoding throw ArgumentException, and the method
            // again returns UTF-8.
            try
            {
                return Encoding.GetEncoding(t);
            }
            catch (ArgumentException)
            {
            }

            return Encoding.UTF8;
        }

        public static string GetVersionFromServerProtocol(string protocol)
        {
            if (protocol == "HTTP/0.9")
            {
                return "0.9";
            }
            else if (protocol == "HTTP/1.0")
            {
                return "1.0";
            }
            else if (protocol == "HTTP/1.1")
            {
                return "1.1";
            }
            else if (protocol == "HTTP/2.0")
            {
                return "2.0";
            }
            else if (protocol == "HTTP/2")
            {
                return "2.0";
            }

            // Matching is exact and case-sensitive. Null, unknown and differently cased values
            // such as "http/1.1" all default to "1.1".
            return "1.1";
        }
    }
}
