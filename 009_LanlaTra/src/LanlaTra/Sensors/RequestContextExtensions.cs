/*
 * Helpers over RequestContext that classify a request as static, turn its body bytes into text
 * using the charset from the content type, map a server protocol string to an HTTP version, and
 * rebuild the parameters as a form-encoded body with masking applied. GetBodyAsString relies on
 * GetEncodingFromContentType, which falls back to UTF-8 whenever no usable charset can be found,
 * so decoding never lacks an encoding.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers;

namespace LanlaTra.Sensors
{
    public static class RequestContextExtensions
    {
        public static bool IsStaticRequest(this RequestContext context)
        {
            if (ResponseDefinition.IsFileExtensionForSafeFileType(context.Uri))
            {
                return true;
            }

            string acceptHeaderValue = context.GetHeaderValue("Accept");
            if (!string.IsNullOrEmpty(acceptHeaderValue) && acceptHeaderValue.Length >= 1)
            {
                return !acceptHeaderValue.StartsWith("*/*") && ResponseDefinition.IsMediaContentType(acceptHeaderValue);
            }
            return false;
        }

        /// <summary>
        /// Returns the already-decoded Body when present; otherwise decodes BodyBytes with the
        /// content type's charset, and returns null when both are empty.
        /// </summary>
        public static string GetBodyAsString(this RequestContext context)
        {
            if (!string.IsNullOrEmpty(context.Body))
            {
                return context.Body;
            }

            if (context.BodyBytes == null || context.BodyBytes.Length <= 0)
            {
                return null;
            }

            Encoding encoding = GetEncodingFromContentType(context.ContentType);
            return encoding.GetString(context.BodyBytes);
        }

        /// <summary>
        /// Example: "text/html; charset=iso-8859-1" parses to charset iso-8859-1 and yields that
        /// encoding, while values ending in utf-8 skip parsing. A value with no charset, a
        /// malformed value, or a charset name that GetEncoding rejects with ArgumentException all
        /// yield UTF-8.
        /// </summary>
        public static Encoding GetEncodingFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType) ||
                contentType.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8;
            }

            string charset = null;
            try
            {
                var ct = new ContentType(contentType);
                charset = ct.CharSet;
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

            if (string.IsNullOrEmpty(charset))
            {
                return Encoding.UTF8;
            }

            try
            {
                return Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
            }
            return Encoding.UTF8;
        }

        public static string GetVersionFromServerProtocol(string protocol)
        {
            switch (protocol)
            {
                case "HTTP/0.9":
                    return "0.9";
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/2.0":
                    return "2.0";
                case "HTTP/2":
                    return "2.0";
                // Null or any unlisted protocol string reports 1.1.
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// Writes each parameter value as key=value&amp;, escaped with Uri.EscapeDataString, so {a:
        /// ["1","2"]} becomes a=1&amp;a=2 once the last ampersand is dropped. Masked names and
        /// values are looked up by the parameter key, so a masked key replaces every one of its
        /// values with the same text. With no parameter values at all, the raw query string is
        /// returned instead.
        /// </summary>
        public static string GetEncodedPostBody(this RequestContext context, IDataMaskingManager manager)
        {
            var encoded = new StringBuilder(512);

            foreach (var parameter in context.Parameters)
            {
                foreach (var value in parameter.Value)
                {
                    if (manager.TryGetMaskedValue(parameter.Key, null, UserInputType.PARAMETER_NAME, out string paramName))
                    {
                        encoded.Append(Uri.EscapeDataString(paramName));
                    }
                    else
                    {
                        encoded.Append(Uri.EscapeDataString(parameter.Key));
                    }

                    encoded.Append('=');

                    if (manager.TryGetMaskedValue(parameter.Key, null, UserInputType.PARAMETER_VALUE, out string paramValue))
                    {
                        encoded.Append(Uri.EscapeDataString(paramValue));
                    }
                    else
                    {
                        encoded.Append(Uri.EscapeDataString(value));
                    }
                    encoded.Append('&');
                }
            }

            // truncate trailing '&'
            if (encoded.Length == 0)
            {
                // if the masking added nothing, preserve the original query string
                encoded.Append(context.QueryString);
            }
            else
            {
                // otherwise, truncate the final '&'
                encoded.Remove(encoded.Length - 1, 1);
            }

            return encoded.ToString();
        }
    }
}
