using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors
{
	public static class RequestContextExtensions
	{
		/// <summary>
		/// Determines if the request is for a static asset
		/// </summary>
		/// <param name="context">the request</param>
		/// <returns>true if static</returns>
		public static bool IsStaticRequest(this RequestContext context)
		{
			// Safe file extensions are treated as static before the Accept header is consulted.
			if (ResponseDefinition.IsFileExtensionForSafeFileType(context.Uri))
			{
				return true;
			}

			var acceptHeader = context.GetHeaderValue("Accept");

			return !string.IsNullOrEmpty(acceptHeader) && acceptHeader.Length >= 1
				&& !acceptHeader.StartsWith("*/*") && ResponseDefinition.IsMediaContentType(acceptHeader);
		}

		/// <summary>
		/// Gets the request body as a string
		/// </summary>
		/// <param name="context">the request context</param>
		/// <returns>the request body if any</returns>
		public static string GetBodyAsString(this RequestContext context)
		{
			// Check for a Body that was set from a string
			if (!string.IsNullOrEmpty(context.Body))
			{
				return context.Body;
			}

			// Check for Body as raw bytes
			if (context.BodyBytes == null || context.BodyBytes.Length == 0)
			{
				return null;
			}
			var contentType = context.ContentType;
			return GetEncodingFromContentType(contentType).GetString(context.BodyBytes);
		}

		/// <summary>
		/// Converts a contentType string into an Encoding object.
		/// </summary>
		/// <param name="contentType">The content type string from Http request.</param>
		/// <returns>The encoding object from the content-type or encoding.UTF8 if not found.</returns>
		public static Encoding GetEncodingFromContentType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
			{
				return Encoding.UTF8;
			}

			// Shortcut avoids parsing for the common charset=utf-8 ending.
			if (contentType.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
			{
				return Encoding.UTF8;
			}

			string charSet = null;
			// Don't let any exceptions from the CLR ContentType class bubble up to the sensors code.
			try
			{
				// Parsing can throw on malformed headers; any such failure falls back to UTF-8
				// below.
				charSet = new ContentType(contentType).CharSet;
			}
			catch (ArgumentNullException) { }
			catch (ArgumentException) { }
			catch (FormatException) { }

			if (string.IsNullOrEmpty(charSet))
			{
				return Encoding.UTF8;
			}

			// The string from DotNet might be malformed, and etc.Encoding lookup might fail with an Argument Exception
			// Otherwise the character set very likely exists.
			try
			{
				// An unknown charset name throws ArgumentException and also falls back to UTF-8.
				return Encoding.GetEncoding(charSet);
			}
			catch (ArgumentException) { }

			return Encoding.UTF8;
		}

		/// <summary>
		/// Gets the server version string from a fully qualified protocol.
		/// </summary>
		/// <param name="protocol">an http version string with protocol only, e.g. HTTP/1.1</param>
		/// <returns>a simplified version string</returns>
		public static string GetVersionFromServerProtocol(string protocol)
		{
			switch (protocol)
			{
				case "HTTP/0.9":
					{
						return "0.9";
					}
				case "HTTP/1.0":
					{
						return "1.0";
					}
				case "HTTP/1.1":
					{
						return "1.1";
					}
				case "HTTP/2.0":
					{
						return "2.0";
					}
				case "HTTP/2":
					{
						return "2.0";
					}
				// Any unrecognised or null protocol is reported as 1.1.
				default: return "1.1"; // Assume defaults
			}
		}

		public static string GetEncodedPostBody(this RequestContext context, IDataMaskingManager manager)
		{
			var encodedPostBody = new StringBuilder(512);

			foreach (KeyValuePair<string, List<string>> item in context.Parameters)
			{
				foreach (string value in item.Value)
				{
					// Masking is decided per key and per value independently; the masked text is
					// still URL-escaped.
					if (manager.TryGetMaskedValue(item.Key, null, UserInputType.PARAMETER_KEY, out string maskedKey))
					{
						encodedPostBody.Append(Uri.EscapeDataString(maskedKey));
					}
					else
					{
						encodedPostBody.Append(Uri.EscapeDataString(item.Key));
					}

					encodedPostBody.Append('=');

					if (manager.TryGetMaskedValue(item.Key, null, UserInputType.PARAMETER_VALUE, out string maskedValue))
					{
						encodedPostBody.Append(Uri.EscapeDataString(maskedValue));
					}
					else
					{
						encodedPostBody.Append(Uri.EscapeDataString(value));
					}

					encodedPostBody.Append('&');
				}
			}

			// remove the extra & at the end of the list
			if (encodedPostBody.Length == 0)
			{
				encodedPostBody.Append(context.QueryString);
			}
			else
			{
				encodedPostBody.Remove(encodedPostBody.Length - 1, 1);
			}

			return encodedPostBody.ToString();
		}
	}
}
