/*
 * Flags HTML forms in a response body that do not turn autocomplete off. Evaluate finds every form
 * element with one regex and rechecks each match with a second regex for autocomplete=off in the
 * opening tag. It yields one finding for each remaining form, carrying a capped HTML snippet and
 * two offsets.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules
{
	public class AutoCompleteMissingRule : DisableAwareRule, IBodyRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("AutoCompleteMissingRule");

		private const string AutoCompleteAllFormPattern = @"<form[^>]*(\/?)>(.*?)</form>";
		/// <summary>
		/// A space is needed before autocomplete, and off may be in double quotes, single quotes or
		/// none; with IgnoreCase, OFF also matches.
		/// </summary>
		private const string AutoCompleteOffFormPattern = @"<form[^>]* autocomplete=(\""|\'?)(off)(\""|\'?)[^>]*(\/?)>(.*?)</form>";
		const string AutoCompleteMissingPropName = "html";
		const string AutoCompleteMissingPropStartName = "start";
		const string AutoCompleteMissingPropEndName = "end";

		private static readonly Regex RegexAllFormPattern;
		private static readonly Regex RegexAutocompleteOffPattern;
		
		static AutoCompleteMissingRule()
		{
			// Singleline lets .*? span newlines, so a form spread over several lines matches up to
			// the nearest closing form tag.
			RegexAllFormPattern = new Regex(AutoCompleteAllFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
			RegexAutocompleteOffPattern = new Regex(AutoCompleteOffFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
		}

		public string Name => "autocomplete-missing";
		public bool Enabled => IsEnabled;
        
		public AutoCompleteMissingRule(IConfiguration config) : base("autocomplete-missing", config)
		{ }

		public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
		{
			// A disabled rule yields nothing, and as an iterator nothing runs until the result is
			// enumerated.
			if (Enabled)
			{
				var matchlist = RegexAllFormPattern.Matches(responseBody);
				if (matchlist.Count > 0)
				{
					foreach (Match match in matchlist)
					{
						var matchRegex = RegexAutocompleteOffPattern.IsMatch(match.Value);
                        if (matchRegex)
							continue;

						int matchStart = 0;
						// Both offsets are relative to the matched form, not the body: start is 0
						// and end is the index of the first '>', e.g. 7 for "<form a>".
						int matchEnd = matchStart + match.Value.IndexOf('>');

						string htmlSegment;
						// Longer snippets keep the first 1000 characters plus "...", so the stored
						// text is at most 1003 characters.
						if (match.Value.Length > 1000)
							htmlSegment = match.Value.Substring(0, 1000) + "...";
						else
							htmlSegment = match.Value;
						
						Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}.  Start: {matchStart}, End: {matchEnd}");
						
						var finding = new FindingSensors(Name);
						finding.Properties.Add(AutoCompleteMissingPropName, htmlSegment);
						finding.Properties.Add(AutoCompleteMissingPropStartName, matchStart.ToString());
						finding.Properties.Add(AutoCompleteMissingPropEndName, matchEnd.ToString());

						yield return finding;
					}
				}
			}
		}
	}
}
