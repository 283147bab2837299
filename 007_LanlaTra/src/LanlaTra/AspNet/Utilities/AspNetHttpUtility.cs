/*
 * Wraps System.Web helpers to split cookie headers and query strings into name/value pairs and to
 * URL-encode and URL-decode values. Cookie parsing is done by hand, and on an exception it logs a
 * warning and returns the pairs collected so far; query parsing delegates to HttpUtility inside a
 * ProtectScopeHelper scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.AspNet.Utilities
{
	public class AspNetHttpUtility : IHttpUtility
	{
		public IReadOnlyList<ParsedNameValue> ParseCookieHeader(string cookieHeader)
		{
			// Null or empty input gives an empty list here, whereas ParseQueryString returns null
			// for the same input.
			if (cookieHeader == null || string.IsNullOrEmpty(cookieHeader))
			{
				return Array.Empty<ParsedNameValue>();
			}

			var cookies = new List<ParsedNameValue>();
			try
			{
				var explodedCookieHeader = cookieHeader.Split(
					CookieSplitChars,
					StringSplitOptions.RemoveEmptyEntries);

				for (var i = 0; i < explodedCookieHeader.Length; i++)
				{
					var cookie = explodedCookieHeader[i];
					var cookieName = cookie.Trim();

					// the name and value are split on the first =
					var eqIdx = cookie.IndexOf("=", StringComparison.Ordinal);
					// Whitespace-only segments are skipped. Example: "theme; sid=abc" yields
					// (theme, "") and (sid, abc), while a segment whose first character is '='
					// adds nothing.
					if (!string.IsNullOrEmpty(cookieName))
					{
						if (eqIdx == -1)
						{
							cookies.Add(new ParsedNameValue(cookieName, string.Empty));
						}
						else if (eqIdx != 0)
						{
							cookies.Add(new ParsedNameValue(
								cookie.Substring(0, eqIdx).Trim(),
								cookie.Substring(eqIdx + 1).Trim()));
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(
					ex,
					() => $"Could not parse cookie with a length of {cookieHeader.Length}.");
			}

			return cookies;
		}

		public IReadOnlyList<ParsedNameValue> ParseQueryString(string queryString)
		{
			if (queryString == null || string.IsNullOrEmpty(queryString) == true)
			{
				return null;
			}

			NameValueCollection queryParams;
			using (new ProtectScopeHelper())
			{
				queryParams = HttpUtility.ParseQueryString(queryString);
			}

			var nvp = new List<ParsedNameValue>();

			for (var i = 0; i < queryParams.Count; i++)
			{
				// The name ?? string.Empty below covers key-less entries such as "x" in "x&a=1",
				// which HttpUtility stores under a null key.
				var name = queryParams.AllKeys[i];
				// GetValues returns each value of a repeated key separately, so "a=1&a=2" yields two
				// pairs; a single value that holds a comma stays whole.
				var values = queryParams.GetValues(i);
				for (var j = 0; j < values.Length; j++)
				{
					nvp.Add(new ParsedNameValue(name ?? string.Empty, values[j]));
				}
			}

			return nvp;
		}

		public string UrlDecode(string encodedValue)
		{
			return HttpUtility.UrlDecode(encodedValue);
		}

		public string UrlEncode(string value)
		{
			return HttpUtility.UrlEncode(value);
		}

		private static readonly ILogger Logger = NLogManager.CreateLogger("AspNetHttpUtility");
		private static readonly char[] CookieSplitChars = { ';' };
	}
}
