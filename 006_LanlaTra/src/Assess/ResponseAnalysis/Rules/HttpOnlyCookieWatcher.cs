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
	/// Find headers with name/value that match cookies and evaluate them for the httpOnly flag.
	/// </summary>
	public class HttpOnlyCookieWatcher
	{
		private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";
		// The final "(;|$|\s)" is so we don't match on something like "securene" because of its similarity to "secure".
		private static readonly Regex _regexHttpOnlyFlag = new Regex(";.*(httponly)(;|$|\\s)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private readonly AspnetCookieUtil _aspnetCookieUtil;

		public HttpOnlyCookieWatcher(AspnetCookieUtil aspnetCookieUtil)
		{
			_aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
		}

		/// <summary>
		/// Determine the cookie name & session cookie type. Finally, check for missing HTTPOnly flag.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="setCookieHeaders">Is a list of Strings that should be one set of cookies.</param>
		/// <param name="results">Receives the findings if any are found.</param>
		public void CheckResponse(ResponseDefinition response, List<SetCookieHeader> setCookieHeaders, List<FindingSensors> results)
		{
			if (response.ResponseHeaders == null || setCookieHeaders == null)
			{
				return;
			}

			foreach (SetCookieHeader setCookieHeader in setCookieHeaders)
			{
				foreach (NameValuePair pair in setCookieHeader.Cookies)
				{
					// Each cookie in each Set-Cookie header is checked on its own, so one header
					// can give several findings.
					EvaluateHttpOnlyRule(response, results, setCookieHeader.Header, pair.name, pair.value);
				}
			}
		}

		private void EvaluateHttpOnlyRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
		{
			// Only session cookies are checked for HttpOnly; others are ignored by this rule.
			if (_aspnetCookieUtil.IsSessionCookie(cookieName))
			{
				bool isHttpOnlyFlagFound = _regexHttpOnlyFlag.Match(sessionCookieValue).Success;
				if (!isHttpOnlyFlagFound)
				{
					FindingSensors httpOnlyFinding = ResponseAnalyzer.CreateFinding("httponly", response);
					httpOnlyFinding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
					httpOnlyFinding.Evidence = header.ToString();
					results.Add(httpOnlyFinding);

					Logging.LogDebug(() => "SensorFinding [httponly] found for: " + response.RequestUrl + " on cookie:" + cookieName);
				}
			}
		}
	}
}
