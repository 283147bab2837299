/*
 * Implements IHttpUtility by splitting a Cookie header into name/value pairs, flattening a parsed
 * query string into one pair per value, and passing URL encoding and decoding to WebUtility.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Utilities;
using Microsoft.AspNetCore.WebUtilities;

namespace JalveMex.Utilities
{
	public class HttpUtilityWrap : IHttpUtility
	{
		private static readonly char[] CookieSplitChars = new[] {';'};
		/// <summary>
		/// Shared instance returned for every empty or null header.
		/// </summary>
		private static readonly List<NameValuePair> NoCookies = new List<NameValuePair>();

		public List<NameValuePair> ParseCookieHeader(string cookieHeader)
		{
			if (string.IsNullOrEmpty(cookieHeader))
			{
				return NoCookies;
			}

			var cookies = new List<NameValuePair>();
			try
			{
				// Example: "a=1; b; =x" splits into "a=1", " b", " =x".
				var cookiePairs = cookieHeader.Split(CookieSplitChars,StringSplitOptions.RemoveEmptyEntries);

				for (var cookieIndex = 0; cookieIndex < cookiePairs.Length; cookieIndex++)
				{
					var cookiePair = cookiePairs[cookieIndex];
					var trimmedCookiePairs = cookiePair.Trim();

					if (string.IsNullOrEmpty(trimmedCookiePairs))
					{
						continue;
					}

					// The index is taken on the untrimmed piece, so it lines up with the Substring
					// calls below.
					var nameValueIndex = cookiePair.IndexOf("=",StringComparison.Ordinal);

					// A piece with no "=", like " b", becomes ("b", "").
					if (nameValueIndex == -1)
					{
						cookies.Add(new NameValuePair(trimmedCookiePairs, string.Empty));
					}
					else if (nameValueIndex != 0)
					{
						// Splits at the first "=", so "a=1=2" gives ("a", "1=2"); a piece starting
						// with "=" is skipped.
						cookies.Add(new NameValuePair(cookiePair.Substring(0, nameValueIndex).Trim(),
							cookiePair.Substring(nameValueIndex + 1).Trim()));
					}
				}
			}
			catch (Exception e)
			{
				// On error, pairs parsed before the failure are still returned.
				Logging.LogError($"Could not parse cookie with a length of {cookieHeader.Length}.  Error: {e}");
			}

			return cookies;
		}

		public List<NameValuePair> ParseQueryString(string queryString)
		{
			// Returns null when the parser finds no entries, and this method then returns null
			// instead of an empty list.
			var namedValuePairs = QueryHelpers.ParseNullableQuery(queryString);

			if (namedValuePairs is null)
			{
				return null;
			}

			var result = new List<NameValuePair>();

			foreach (var key in namedValuePairs.Keys)
			{
				// Repeated keys keep every value, so "a=1&a=2" yields two pairs named "a".
				foreach (var value in namedValuePairs[key])
				{
					result.Add(new NameValuePair(key, value));
				}
			}

			return result;
		}

		public string UrlDecode(string encodedValue)
		{
			return WebUtility.UrlDecode(encodedValue);
		}

		public string UrlEncode(string value)
		{
			return WebUtility.UrlEncode(value);
		}
	}
}
