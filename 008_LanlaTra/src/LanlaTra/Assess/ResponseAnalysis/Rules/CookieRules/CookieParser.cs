/*
 * Finds the cookies in a response's Set-Cookie headers. Header names are matched
 * case-insensitively, and each value is split into cookie fragments. Each fragment becomes a
 * ParsedCookie that carries its secure and httponly flags and the injected detector's session
 * verdict for its name. Every method here is a lazy iterator, so nothing is parsed until the
 * result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules
{
	public class CookieParser : ICookieParser
	{
		public const string SetCookieHeader = "set-cookie";

		private static readonly char[] _comma = { ',' };
		private static readonly char[] _semicolon = { ';' };

		private readonly ISessionCookieDetector _sessionCookieDetector;

		public CookieParser(ISessionCookieDetector sessionCookieDetector)
		{
			_sessionCookieDetector = sessionCookieDetector;
		}

		public IEnumerable<SetCookieHeader> ParseSetCookieHeaders(ResponseDefinition response)
		{
			foreach (TelrarioHttpHeader header in response.ResponseHeaders)
			{
				if (!string.Equals(header.Name, SetCookieHeader, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}

				string setCookieValue = header.Value;
				List<ParsedCookie> parsedCookies = ParseSetCookieValue(setCookieValue).ToList();

				// A header whose value yields no usable cookie produces no SetCookieHeader at all.
				if (parsedCookies.Count <= 0)
				{
					continue;
				}

				yield return new SetCookieHeader(header, parsedCookies);
			}
		}

		private IEnumerable<ParsedCookie> ParseSetCookieValue(string setCookieValue)
		{
			foreach (string cookieValue in ParseCookiesFromHeaderValue(setCookieValue))
			{
				int startOfNameValue = cookieValue.IndexOf('=');

				//if there is no name/value pair, skip the rest of the processing
				if (startOfNameValue <= 0 || startOfNameValue >= cookieValue.Length)
				{
					continue;
				}

				string name = cookieValue.Substring(0, startOfNameValue);
				int startOfValue = startOfNameValue + 1;
				string valueAndFlags = cookieValue.Substring(startOfValue, cookieValue.Length - startOfValue);
				// A bare "a=" leaves nothing after the '=' and is dropped, while "a=;secure" is
				// kept with an empty value.
				if (string.IsNullOrEmpty(valueAndFlags))
				{
					continue;
				}

				// The first segment is the value, empty as in "a=;secure" or "a=;".
				string[] cookieData = valueAndFlags.Split(_semicolon, StringSplitOptions.None);

				//create the cookie and set it's name, value, and if it's a session cookie
				//presumes that the value of a cookie isn't flags
				ParsedCookie cookie = new ParsedCookie
				{
					Name = name,
					Value = cookieData[0],
					IsSession = _sessionCookieDetector.IsSessionCookie(name)
				};

				// The loop starts at index 0, so the value segment is tested as a flag too;
				// segments are trimmed and compared case-insensitively, so " Secure" counts.
				for (int i = 0; i < cookieData.Length; i++)
				{
					string data = cookieData[i].Trim();
					if (string.Equals("secure", data, StringComparison.OrdinalIgnoreCase))
					{
						cookie.HasSecureFlag = true;
						continue;
					}

					if (string.Equals("httponly", data, StringComparison.OrdinalIgnoreCase))
					{
						cookie.HasHttpOnlyFlag = true;
					}
				}

				yield return cookie;
			}
		}

		private static IEnumerable<string> ParseCookiesFromHeaderValue(string headerValue)
		{
			// Expires dates contain a comma, so a fragment holding "expires=" is kept and joined,
			// without its comma, to the next one: "a=1; expires=p, q, b=2" yields "a=1; expires=p
			// q" and " b=2".
			string[] setCookieValues = headerValue.Split(_comma, StringSplitOptions.RemoveEmptyEntries);

			string value = string.Empty;
			foreach (string setCookieValue in setCookieValues)
			{
				// If the value ends while a fragment is still held, that fragment is not returned.
				if (!string.IsNullOrEmpty(value))
				{
					value += setCookieValue;
					yield return value;
					value = string.Empty;
					continue;
				}

				if (setCookieValue.IndexOf("expires=", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					value = setCookieValue;
					continue;
				}

				yield return setCookieValue;
			}
		}
	}
}
