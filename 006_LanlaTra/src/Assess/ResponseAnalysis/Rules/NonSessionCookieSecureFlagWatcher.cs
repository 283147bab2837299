using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;


namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Mirror of SessionCookieSecureFlagWatcher for cookies that are not session cookies; the two
	/// together cover every cookie once.
	/// </summary>
	public class NonSessionCookieSecureFlagWatcher
	{
		private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";
		// The final "(;|$|\s)" is so we don't match on something like "securene" because of its similarity to "secure".
		private static readonly Regex _regexSecureFlag = new Regex(";\\s*(secure)(;|$|\\s)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private readonly AspnetCookieUtil _aspnetCookieUtil;

		public NonSessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
		{
			_aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
		}

		/// <summary>
		/// Determine the cookie name & session cookie type. Finally, check for missing secure flag on non-session cookies.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="setCookieHeaders">Is a list of Strings that should be one set of cookies.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || setCookieHeaders == null)
			{
				return;
			}

			foreach (SetCookieHeader setCookieHeader in setCookieHeaders)
			{
				foreach (NameValuePair pair in setCookieHeader.Cookies)
				{
					EvaluateCookieFlagsMissingRule(response, findings, setCookieHeader.Header, pair.name, pair.value);
				}
			}
		}

		/// <summary>
		/// Determine if we have a insecure cookie.
		/// </summary>
		/// <remarks>Only looks at the secure flag, not the same site flag.</remarks>
		/// <param name="response"></param>
		/// <param name="findings"></param>
		/// <param name="header"></param>
		/// <param name="cookieName"></param>
		/// <param name="sessionCookieValue"></param>
		private void EvaluateCookieFlagsMissingRule(ResponseDefinition response, List<FindingSensors> findings, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
		{
			// Negated test: session cookies are left to SessionCookieSecureFlagWatcher so a cookie
			// is never reported by both.
			if (!_aspnetCookieUtil.IsSessionCookie(cookieName))
			{
				bool isSecureFlagFound = _regexSecureFlag.Match(sessionCookieValue).Success;
				if (!isSecureFlagFound)
				{
					// Build the Finding Information.
					FindingSensors cookieMissingFinding = ResponseAnalyzer.CreateFinding("cookie-header-missing-flags", response);
					cookieMissingFinding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
					// The whole Set-Cookie header is the evidence, not just the single cookie
					// within it.
					cookieMissingFinding.Evidence = header.ToString();

					findings.Add(cookieMissingFinding);

					Logging.LogDebug(() => "SensorFinding [cookie-header-missing-flags] found for: " + response.RequestUrl + " on cookie:" + cookieName);
				}
			}
		}
	}
}
