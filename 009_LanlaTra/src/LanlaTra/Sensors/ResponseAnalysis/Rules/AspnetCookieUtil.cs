/*
 * Identifies session-related cookie names and pulls name/value pairs out of a response's
 * Set-Cookie headers for the cookie rules. The constructor builds one anchored regex from the
 * configured session, forms-auth and federated-auth names plus the anti-forgery token prefix.
 * GetAllCookies walks every set-cookie header and splits its value on commas with
 * ParseCookieNames. It keeps one SetCookieHeader per header that yields at least one pair.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
	public class AspnetCookieUtil
	{
		public const string SET_COOKIE_HEADER = "set-cookie";

		private readonly Regex sessionCookieRegex;

		public AspnetCookieUtil(string sessionCookieName, string formsAuthCookieName, string fedAuthCookieName)
		{
			// Names are regex-escaped and joined with '|'; for example, only a session name S
			// gives ^(S|__RequestVerificationToken_.*)$. Empty names are left out, and matching is
			// case-sensitive.
			var pattern = new StringBuilder("^(");
			if (!string.IsNullOrEmpty(sessionCookieName))
			{
				var _ = pattern.Append(Regex.Escape(sessionCookieName)).Append("|");
			}

			if (!string.IsNullOrEmpty(formsAuthCookieName))
			{
				pattern.Append(Regex.Escape(formsAuthCookieName)).Append("|");
			}

			if (!string.IsNullOrEmpty(fedAuthCookieName))
			{
				pattern.Append(Regex.Escape(fedAuthCookieName)).Append("|");
			}

			//get MVC header cookie: http://stackoverflow.com/questions/10357734/whats-the-purpose-of-validating-antiforgerytoken-twice-in-mvc-3
			pattern.Append("__RequestVerificationToken_.*)$");
			this.sessionCookieRegex = new Regex(pattern.ToString(), RegexOptions.Compiled);
		}

		public bool IsSessionCookie(string name)
		{
			return this.sessionCookieRegex.IsMatch(name);
		}

		/// <summary>
		/// Returns null, not an empty list, when no set-cookie header (matched case-insensitively)
		/// yields a pair.
		/// </summary>
		public static List<SetCookieHeader> GetAllCookies(ResponseDefinition response)
		{
			List<SetCookieHeader> list = null;

			foreach (var header in response.ResponseHeaders)
			{
				if (header.Name.ToLower() == SET_COOKIE_HEADER)
				{
					List<string> cookieNames = ParseCookieNames(header.Value);
					if (cookieNames.Count > 0)
					{
						SetCookieHeader shr = null;
						foreach (var cookieName in cookieNames)
						{
							var delimIndex = cookieName.IndexOf('=');
							// delimIndex > 0 rejects items without '=' and items with an empty
							// name.
							if (delimIndex > 0 && delimIndex < cookieName.Length)
							{
								var name = cookieName.Substring(0, delimIndex);
								var startValueIndex = delimIndex + 1;
								// The value runs to the end of the item, so attributes after ';'
								// stay in it; for example, 'a=1; path=/' gives name 'a' and value
								// '1; path=/'.
								var value = cookieName.Substring(startValueIndex, cookieName.Length - startValueIndex);
								if (shr == null)
								{
									shr = new SetCookieHeader(header);
								}
								shr.Cookies.Add(new NameValuePair(name, value));
							}
						}
						if (shr != null)
						{
							if (list == null)
							{
								list = new List<SetCookieHeader>();
							}
							list.Add(shr);
						}
					}
				}
			}

			return list;
		}

		private static readonly char[] COMMA = new[] { ',' };

		/// <summary>
		/// An item containing expires= is held and joined with the next item, because the expiry
		/// text itself contains a comma. For example, 'a=1; expires=X, Y, b=2' yields 'a=1;
		/// expires=X Y' and ' b=2'.
		/// </summary>
		private static List<string> ParseCookieNames(string multiCookieText)
		{
			var temp = multiCookieText.Split(COMMA, System.StringSplitOptions.RemoveEmptyEntries);
			var list = new List<string>();
			string expiresBroken = string.Empty;

			foreach (var item in temp)
			{
				if (string.IsNullOrEmpty(expiresBroken))
				{
					if (item.IndexOf("expires=", System.StringComparison.OrdinalIgnoreCase) < 0)
					{
						list.Add(item);
					}
					else
					{
						expiresBroken = item;
					}
				}
				else
				{
					expiresBroken += item;
					list.Add(expiresBroken);
					expiresBroken = string.Empty;
					continue;
				}
			}
			return list;
		}
	}
}
