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
	/// Find headers with name/value that match session cookies and evaluate them for the secure flag.
	/// </summary>
	public class SessionCookieSecureFlagWatcher
	{
		private const string FINDING_PROPERTY_HEADER_NAME = "cookieName";
		// The final "(;|$|\s)" is so we don't match on something like "securene" because of its similarity to "secure".
		private static readonly Regex _regexSecureFlag = new Regex(";\\s*(secure)(;|$|\\s)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private readonly AspnetCookieUtil _aspnetCookieUtil;

		public SessionCookieSecureFlagWatcher(AspnetCookieUtil aspnetCookieUtil)
		{
			_aspnetCookieUtil = aspnetCookieUtil ?? throw new ArgumentNullException(nameof(aspnetCookieUtil));
		}

		/// <summary>
		/// Determine the cookie name & session cookie type. Finally, check for missing secure flag.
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
					EvaluateSecureCookieRule(response, results, setCookieHeader.Header, pair.name, pair.value);
				}
			}
		}

		private void EvaluateSecureCookieRule(ResponseDefinition response, List<FindingSensors> results, TelrarioHttpHeader header, string cookieName, string sessionCookieValue)
		{
			if (_aspnetCookieUtil.IsSessionCookie(cookieName))
			{
				bool isSecureFlagFound = _regexSecureFlag.Match(sessionCookieValue).Success;
				if (!isSecureFlagFound)
				{
					FindingSensors secureFlagMissingFinding = ResponseAnalyzer.CreateFinding("secure-flag-missing", response);
					secureFlagMissingFinding.Properties.Add(FINDING_PROPERTY_HEADER_NAME, cookieName);
					secureFlagMissingFinding.Evidence = header.ToString();
					results.Add(secureFlagMissingFinding);

					Logging.LogDebug(() => "SensorFinding [secure-flag-missing] found for: " + response.RequestUrl + " on cookie:" + cookieName);
				}
			}
		}
	}
}
