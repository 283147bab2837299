/*
 * Extension and helper methods that read a RequestContext. They decide whether the request is for
 * a static resource, turn its body into text, pick a text encoding from a Content-Type value, map
 * a protocol string to a version number, and rebuild a URL-encoded form body with names and values
 * masked. GetBodyAsString relies on GetEncodingFromContentType to decode raw bytes. When input is
 * missing or not recognized, the helpers fall back to defaults: UTF-8, HTTP 1.1 or the query
 * string.
 */
#nullable enable
namespace LanlaTra.Sensors
{
    using System;
    using System.Collections.Generic;
    using System.Net.Mime;
	using System.Text;
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServerMessages;
    using LanlaTra.Sensors.Loggers;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using LanlaTra.Product.Shared.DataMasking;

    public static class RequestContextExtensions
    {
        public static bool IsStaticRequest(this RequestContext context)
        {
            // A URI whose file extension is a known safe type counts as static without looking at
            // any headers.
            if (ResponseDefinition.IsFileExtensionForSafeFileType(context.Uri))
            {
                return true;
            }
            string? val = context.GetHeaderValue("Accept");
            if (!string.IsNullOrEmpty(val) && val!.Length >= 1 && !val.StartsWith("*/*"))
            {
                return ResponseDefinition.IsMediaContentType(val);
            }
            return false;
        }

        public static string? GetBodyAsString(this RequestContext context)
        {
            // A body already held as a string takes priority over the raw bytes.
            if (!string.IsNullOrEmpty(context.Body))
            {
                return context.Body;
            }
            if (context.BodyBytes == null || context.BodyBytes!.Length == 0)
            {
                return null;
            }
            // Example: bytes with Content-Type "text/plain; charset=iso-8859-1" are decoded as
            // ISO-8859-1, while bytes with no charset are decoded as UTF-8.
            return GetEncodingFromContentType(context.ContentType).GetString(context.BodyBytes);
        }

        /// <summary>
        /// Looks at a Content-Type sending header and grabs the encoding if present, otherwise default to UTF8
        /// </summary>
        /// <param name="contentType">the Content-Type header value (e.g. application/x-www-form-urlencoded; charset=utf-8)</param>
        /// <returns>the Encoding of that Content-Type or UTF8 if its not found</returns>
        public static Encoding GetEncodingFromContentType(string? contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8;
            }
            // Skips parsing for the common case of a value ending in "utf-8", matched
            // case-insensitively.
            if (contentType!.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8;
            }
			string? text = null;
			try
			{
				// Parse errors are swallowed, so a malformed header yields UTF-8 instead of an
				// exception.
				text = new ContentType(contentType).CharSet;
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
            if (string.IsNullOrEmpty(text))
            {
                return Encoding.UTF8;
            }
			try
			{
                // GetEncoding throws ArgumentException for an unknown charset name, and that
                // exception is caught below so the method falls back to UTF-8.
                return Encoding.GetEncoding(text!);
			}
			catch (ArgumentException)
			{
			}
			return Encoding.UTF8;
        }

        public static string GetVersionFromServerProtocol(string? protocol)
        {
            // Anything not listed, including null, maps to "1.1". Both "HTTP/2.0" and "HTTP/2" map
            // to "2.0".
            return protocol switch
            {
                "HTTP/0.9" => "0.9", 
                "HTTP/1.0" => "1.0", 
                "HTTP/1.1" => "1.1", 
                "HTTP/2.0" => "2.0", 
                "HTTP/2" => "2.0", 
                _ => "1.1", 
            };
        }

        /// <summary>
        /// Get the encoded post body with keys and values masked.
        /// </summary>
        /// <param name="context">the request context whose parameters are encoded.</param>
        /// <param name="manager">the masking manager that supplies masked keys and values.</param>
        /// <returns>a URL encoded String representing the POST body.</returns>
        public static string GetEncodedPostBody(this RequestContext context, IDataMaskingManager manager)
        {
            StringBuilder sb = new StringBuilder(512);
            foreach (KeyValuePair<string, List<string>> param in context.Parameters)
            {
                foreach (string value in param.Value)
                {
                    // The key is written once for each of its values, so a name with three values
                    // appears three times in the output.
                    if (manager.TryGetMaskedValue(param.Key, null, UserInputType.PARAMETER_NAME, out var maskedKey))
                    {
                        sb.Append(Uri.EscapeDataString(maskedKey!));
                    }
                    else
                    {
                        sb.Append(Uri.EscapeDataString(param.Key));
                    }

                    sb.Append('=');
                    // The masked-value lookup is keyed by the parameter name, not the value, so
                    // when it succeeds every value of that name gets the same masked value.
                    if (manager.TryGetMaskedValue(param.Key, null, UserInputType.PARAMETER_VALUE, out var maskedValue))
                    {
                        sb.Append(Uri.EscapeDataString(maskedValue!));
                    }
                    else
                    {
                        sb.Append(Uri.EscapeDataString(value));
                    }
                    sb.Append('&');
                }
            }
            if (sb.Length == 0) // nothing was appended, so there is no trailing '&' to remove
            {
                // With no parameters, the raw query string is returned as is, with no masking or
                // escaping.
                sb.Append(context.QueryString);
            }
            else
            {
                // Example: parameters a=[1,2] and b=[x] build "a=1&a=2&b=x&", and this step
                // removes the final '&'.
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }
    }
}
