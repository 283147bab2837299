using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;


namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find all form elements without an action attribute in the <see cref="ResponseDefinition"/>.
	/// </summary>
	public static class ParameterPollutionWatcher
	{
		private const string PARAM_POLLUTION_PROP_NAME = "html";
		private const string PARAM_POLLUTION_START = "start";
		private const string PARAM_POLLUTION_END = "end";

		/// <summary>
		/// Determines if an HTML or text page type is in the response, and if so then checks for forms without the action attribute.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="results">Receives the finding if one is found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
		{
			// Content-Type: image, js, css, etc, then bail out.
			if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
			{
				return;
			}

			// The null-conditional here comes after response was already dereferenced above, so a
			// null response fails before reaching it.
			if (string.IsNullOrEmpty(response?.ResponseBody))
			{
				return;
			}

			// Test the response body for missing opening <form> tags and their action attributes.
			MatchCollection matchCollection = _regexFormPattern.Matches(response.ResponseBody);

			// Only test if there are any matches.
			if (matchCollection.Count > 0 && _regexFormPatternContainsAction.Matches(response.ResponseBody).Count < matchCollection.Count)
			{
				for (int idx = 0; idx < matchCollection.Count; idx++) // use index for a slight performance improvement
				{
					Match match = matchCollection[idx];
					// Only the first form without an action is reported; the break below stops at
					// one finding per response.
					if (!_regexFormPatternContainsAction.IsMatch(match.Value))
					{
						Logging.LogDebug(() => "SensorFinding [parameter-pollution] found for: " + response.RequestUrl);

						int start = match.Index;
						int end = match.Index + match.Length;

						// Build the Finding Information
						FindingSensors finding = ResponseAnalyzer.CreateFinding("parameter-pollution", response);
						// The whole body is stored with start and end offsets into it, marking the
						// form tag.
						finding.Properties.Add(PARAM_POLLUTION_PROP_NAME, response.ResponseBody);

						finding.Properties.Add(PARAM_POLLUTION_START, start.ToString()); // save memory and just the index
						finding.Properties.Add(PARAM_POLLUTION_END, end.ToString()); // save memory and just the index
						results.Add(finding);
						break; // prevent duplicate findings
					}
				}
			}
		}

		private static Regex _regexFormPattern = new Regex("<form[^>]*(\\/?)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// An action counts only if its first character after the optional quote is a word
		/// character, "." or "/", and only when preceded by a space.
		/// </summary>
		private static Regex _regexFormPatternContainsAction = new Regex(@"<form[^>]* action=(\""?|\'?)(\w|\.|/)(\""?|\'?)[^>]*(\/?)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
	}
}
