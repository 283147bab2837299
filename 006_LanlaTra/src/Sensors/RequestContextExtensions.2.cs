/*
 * Extension helpers that read a RequestContext: spotting static-asset requests, parsing cookies,
 * decoding the body by its charset, mapping protocol strings to versions and rebuilding a masked,
 * URL-encoded body from the parameters. GetBodyAsString relies on GetEncodingFromContentType.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers;
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Text;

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

			string accept = context.GetHeaderValue("Accept");
			if (string.IsNullOrEmpty(accept) == false && accept.Length >= 1 && !accept.StartsWith("*/*"))
			{
				if (ResponseDefinition.IsMediaContentType(accept))
				{
					return true;
				}
			}
			return false;
		}

		private static readonly char[] COOKIE_SPLIT_CHAR = new char[] { ';' };
		private static readonly List<NameValuePair> NO_COOKIES = new List<NameValuePair>();

		/// <summary>
		/// The Cookie header is split on ';' only, so a comma from joined duplicate headers stays
		/// inside a value. For example, "a=1;b;=x" gives (a,"1") and (b,""), and "=x" is skipped. A
		/// missing header returns the shared NO_COOKIES list, which callers must not modify. A
		/// parse error is logged, and the cookies gathered so far are returned.
		/// </summary>
		public static List<NameValuePair> GetCookies(this RequestContext context)
		{
			List<NameValuePair> cookies = new List<NameValuePair>();

			string commaValues = context.GetHeaderValue("Cookie");
			if (string.IsNullOrEmpty(commaValues))
			{
				return NO_COOKIES;
			}

			try
			{
				// Since NameValuePair is a different instance from the incoming stuff, it's OK to split commaValues into pieces instead of 
				// extracting from the original string.
				string[] items = commaValues.Split(COOKIE_SPLIT_CHAR, StringSplitOptions.RemoveEmptyEntries);
				foreach (string item in items)
				{
					string trimmed = item.Trim();
					if (string.IsNullOrEmpty(trimmed))
					{
						continue;
					}

					int firstEqual = item.IndexOf("=", StringComparison.Ordinal);
					if (firstEqual == -1)
					{
						if (!string.IsNullOrEmpty(trimmed))
						{
							cookies.Add(new NameValuePair(trimmed, string.Empty));
						}
					}
					else if (firstEqual != 0)
					{
						cookies.Add(new NameValuePair(item.Substring(0, firstEqual).Trim(), item.Substring(firstEqual + 1).Trim()));
					}
				}
			}
			catch (Exception e)
			{
				Logging.LogError($"Could not parse cookie with a length of {commaValues.Length}.  Error: {e}");
			}
			return cookies;
		}

		public static string GetBodyAsString(this RequestContext context)
		{
			if (context.Body == null || context.Body.Length == 0)
			{
				return null;
			}
			Encoding encoding = GetEncodingFromContentType(context.ContentType);
			return encoding.GetString(context.Body);
		}

		/// <summary>
		/// A value ending in "utf-8" skips parsing; otherwise System.Net.Mime.ContentType extracts
		/// the charset. For example, "text/html; charset=iso-8859-1" yields that encoding, and no
		/// charset means UTF-8. A value that ContentType cannot parse throws to the caller.
		/// </summary>
		public static Encoding GetEncodingFromContentType(string contentType)
		{
			if (string.IsNullOrEmpty(contentType))
			{
				return Encoding.UTF8;
			}

			if (contentType.EndsWith("utf-8", StringComparison.OrdinalIgnoreCase))
			{
				return Encoding.UTF8;
			}

			var ct = new ContentType(contentType);
			var charSet = ct.CharSet;
			if (!string.IsNullOrEmpty(charSet))
			{
				return Encoding.GetEncoding(charSet);
			}
			return Encoding.UTF8;
		}

		/// <summary>
		/// Unknown or null protocols default to "1.1", and both "HTTP/2" and "HTTP/2.0" give "2.0".
		/// </summary>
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
				default:
					return "1.1";
			}
		}

		/// <summary>
		/// Each value becomes its own escaped name=value pair joined by '&amp;', so a=[1,2] and
		/// b=[x y] give "a=1&amp;a=2&amp;b=x%20y". With no values at all, the query string is
		/// returned instead; otherwise the trailing '&amp;' is removed.
		/// </summary>
		public static string GetEncodedPostBody(this RequestContext context, IDataMaskingManager manager)
		{
			var sw = new StringBuilder(512);
			foreach (var parameter in context.Parameters)
			{
				foreach (var value in parameter.Value)
				{
					if (manager.TryGetMaskedValue(parameter.Key, null, UserInputType.PARAMETER_NAME, out string maskedParameter))
					{
						sw.Append(Uri.EscapeDataString(maskedParameter));
					}
					else
					{
						sw.Append(Uri.EscapeDataString(parameter.Key));
					}
					sw.Append('=');

					if (manager.TryGetMaskedValue(value, null, UserInputType.PARAMETER_VALUE, out string maskedValue))
					{
						sw.Append(Uri.EscapeDataString(maskedValue));
					}
					else
					{
						sw.Append(Uri.EscapeDataString(value));
					}
					sw.Append('&');
				}
			}
			if (sw.Length == 0)
			{
				sw.Append(context.QueryString);
			}
			else
			{
				sw.Remove(sw.Length - 1, 1);
			}

			return sw.ToString();
		}
	}
}
