namespace LanlaTra.AspNet.Utilities
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Web;
	using DalteNo.Logs;
	using DalteNo.TeamServerMessages;
	using LanlaTra.Protect;
	using LanlaTra.Utilities;

	/// <summary>
	/// The http utility wrap.
	/// </summary>
	public class HttpUtilityWrap : IHttpUtility
	{
		/// <summary>
		/// The cookie split chars.
		/// </summary>
		private static readonly char[] CookieSplitChars = new[] { ';' };

		/// <summary>
		/// The no cookies.
		/// </summary>
		private static readonly List<NameValuePair> NoCookies = new List<NameValuePair>();

		/// <summary>
		/// The get cookie items.
		/// </summary>
		/// <param name="cookieHeader">
		/// The cookie header.
		/// </param>
		/// <returns>
		/// The <see cref="List{NameValuePair}"/>.
		/// </returns>
		public List<NameValuePair> ParseCookieHeader(string cookieHeader)
		{
			// Null or empty headers get the one shared empty list, so callers must not add to the
			// result.
			if (string.IsNullOrEmpty(cookieHeader))
			{
				return NoCookies;
			}

			var retVal = new List<NameValuePair>();

			try
			{
				var cookies = cookieHeader.Split(CookieSplitChars, StringSplitOptions.RemoveEmptyEntries);
				for (var i = 0; i < cookies.Length; i++)
				{
					var cookie = cookies[i];
					var cookieName = cookie.Trim();

					// Whitespace-only segments such as the gap in "a=1; ;b=2" are skipped.
					if (string.IsNullOrEmpty(cookieName))
					{
						continue;
					}

					var equalsIndex = cookie.IndexOf("=", StringComparison.Ordinal);
					if (equalsIndex != -1)
					{
						// A segment starting with '=' has no name and is dropped. For "x=1=2" only
						// the first '=' splits, giving name "x" and value "1=2".
						if (equalsIndex != 0)
						{
							retVal.Add(new NameValuePair(cookie.Substring(0, equalsIndex).Trim(), cookie.Substring(equalsIndex + 1).Trim()));
						}
					}
					else
					{
						// A segment with no '=' becomes a name with an empty value. For "flag" the
						// pair is ("flag", "").
						if (!string.IsNullOrEmpty(cookieName) )
						{
							retVal.Add(new NameValuePair(cookieName, string.Empty));
						}
					}
				}
			}
			catch (Exception e)
			{
				// Pairs parsed before the failure are still returned. Only the header length is
				// logged, never its content.
				Logging.LogError($"Could not parse cookie with a length of {cookieHeader.Length}.  Error: {e}");
			}

			return retVal;
		}

		/// <summary>
		/// The parse query string.
		/// </summary>
		/// <param name="queryString">
		/// The query string.
		/// </param>
		/// <returns>
		/// The <see cref="List{NameValuePair}"/>.
		/// </returns>
		public List<NameValuePair> ParseQueryString(string queryString)
		{
			// This loop runs at most once, since every path inside returns. Null or empty input
			// returns null rather than an empty list.
			while (!string.IsNullOrEmpty(queryString))
			{
				NameValueCollection queryNameValues;
				// The framework parser runs inside a ProtectScopeHelper scope.
				using (new ProtectScopeHelper())
				{
					queryNameValues = HttpUtility.ParseQueryString(queryString);
				}

				if (queryNameValues == null)
				{
					return null;
				}

				var queryPairList = new List<NameValuePair>();
				for (var i = 0; i < queryNameValues.Count; i++)
				{
					var key = queryNameValues.AllKeys[i];
					// GetValues returns each value of a repeated key separately, one pair per
					// value. For "a=1&a=2" the result is (a,1) and (a,2). A value that itself
					// contained a comma after decoding stays whole.
					var values = queryNameValues.GetValues(i);
					foreach (var value in values)
					{
						queryPairList.Add(new NameValuePair(key, value));
					}
				}

				return queryPairList;
			}

			return null;
		}

		/// <summary>
		/// The url decode.
		/// </summary>
		/// <param name="encodedValue">
		/// The encoded value.
		/// </param>
		/// <returns>
		/// The <see cref="string"/>.
		/// </returns>
		public string UrlDecode(string encodedValue)
		{
			return HttpUtility.UrlDecode(encodedValue);
		}

		/// <summary>
		/// The url encode.
		/// </summary>
		/// <param name="value">
		/// The value.
		/// </param>
		/// <returns>
		/// The <see cref="string"/>.
		/// </returns>
		public string UrlEncode(string value)
		{
			return HttpUtility.UrlEncode(value);
		}
	}
}
