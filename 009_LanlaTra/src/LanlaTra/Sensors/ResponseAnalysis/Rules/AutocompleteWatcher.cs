/*
 * Reports an autocomplete-missing finding for each HTML form in the response body whose opening
 * tag lacks autocomplete=off. A lazy, case-insensitive, single-line regex finds each form up to
 * its first closing tag, and a second regex tests that form text for the attribute. Each finding
 * records a snippet of the form and the offset range of its opening tag.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
	/// <summary>
	/// Returns a event if it matches the following:
	/// Check Form with autocomplete enabled (didn't watch off) 	
	/// </summary>
	public static class AutocompleteWatcher
	{
		private const string FIND_FORM_REG_EXPRESSION = @"<form[^>]*(\/?)>(.*?)</form>";
		/// <summary>
		/// Needs a space before autocomplete and accepts off with double, single or no quotes; for
		/// example, &lt;form autocomplete='off'&gt; passes while a plain &lt;form&gt; is reported.
		/// </summary>
		private const string AUTO_COMPLETE_REG_EXPRESSION = @"<form[^>]* autocomplete=(\""|\'?)(off)(\""|\'?)[^>]*(\/?)>(.*?)</form>";
		private static Regex formRegularExpressionObj = new Regex(FIND_FORM_REG_EXPRESSION, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private static Regex autocompleteRegularExpressionObj = new Regex(AUTO_COMPLETE_REG_EXPRESSION, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		private const string HTML = "html";
		private const string START = "start";
		private const string END = "end";

		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
		{
			if(string.IsNullOrEmpty(response.ResponseBody))
			{
				return;
			}

			MatchCollection formCollection = formRegularExpressionObj.Matches(response.ResponseBody);
			if (formCollection.Count > 0)
			{
				foreach (Match formMatch in formCollection)
				{
					if (!autocompleteRegularExpressionObj.IsMatch(formMatch.Value))
					{
						// The stored snippet is cut to 1000 characters plus '...'.
						var str = formMatch.Value.Length > 1000 ? formMatch.Value.Substring(0, 1000) + "..." : formMatch.Value;
						var finding = ResponseAnalyzer.CreateFinding("autocomplete-missing", response);
						// start and end are offsets within the form text, not the body. start is
						// always 0 and end is the index of the first '>', for example 5 for
						// '<form>'.
						var start = 0;
						var end = start + formMatch.Value.IndexOf('>');
						Logging.LogDebug(() => $@"SensorFinding [autocomplete-missing] found for: {response?.RequestUrl}.  Start: {start}, End: {end}");
						finding.Properties.Add(HTML, str);
						finding.Properties.Add(START, start.ToString());
						finding.Properties.Add(END, end.ToString());
						results.Add(finding);
					}
				}

			}
		}
	}
}
