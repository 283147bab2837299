/*
 * Flags HTML forms in a response body that do not turn autocomplete off, adding one
 * autocomplete-missing finding per such form to the caller's list. One regex finds each form, and
 * a second checks whether its opening tag carries autocomplete=off.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class AutocompleteWatcher
    {
        static readonly Regex RegexAllFormPattern = new Regex(AutoCompleteAllFormPattern, AutoCompleteAllFormRegexOptions);
        static readonly Regex RegexAutocompleteOffPattern = new Regex(AutoCompleteOffFormPattern, AutoCompleteAllFormRegexOptions);

        const RegexOptions AutoCompleteAllFormRegexOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline;

        /// <summary>
        /// Singleline lets .*? cross newlines, and the lazy match ends each form at its nearest
        /// closing tag.
        /// </summary>
        const string AutoCompleteAllFormPattern = @"<form[^>]*(\/?)>(.*?)</form>";

        /// <summary>
        /// Requires a space before autocomplete and accepts double, single or no quotes around off,
        /// in any letter case.
        /// </summary>
        const string AutoCompleteOffFormPattern = @"<form[^>]* autocomplete=(\""|\'?)(off)(\""|\'?)[^>]*(\/?)>(.*?)</form>";

        const string AutoCompleteMissingPropName = "html";

        const string AutoCompleteMissingPropStartName = "start";

        const string AutoCompleteMissingPropEndName = "end";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results) {

            if (string.IsNullOrEmpty(response.ResponseBody))
            {
                return;
            }

            MatchCollection allFormMatches = RegexAllFormPattern.Matches(response.ResponseBody);
            if (allFormMatches.Count <= 0)
            {
                return;//This is the most common short curcuit.
            }

            foreach (Match match in allFormMatches)
            {
                if (!RegexAutocompleteOffPattern.IsMatch(match.Value))
                {
                    // Populate finding properties
                    string html = match.Value.Length > 1000 ? $"{match.Value.Substring(0,1000)}..." : match.Value;
                    var start = 0;
                    // start is always 0 and end is the index of the first '>' in the match, so
                    // together they span the opening tag. For "<form action=x>...</form>", end is
                    // 14.
                    var end = start + match.Value.IndexOf('>');

                    // Send notification
                    var finding = ResponseAnalyzer.CreateFinding("autocomplete-missing", response);
                    finding.Properties.Add(AutoCompleteMissingPropName, html);
                    finding.Properties.Add(AutoCompleteMissingPropStartName, start.ToString());
                    finding.Properties.Add(AutoCompleteMissingPropEndName, end.ToString());
                    Logging.LogDebug(() => $"SensorFinding [autocomplete-missing] found for: {response?.RequestUrl}.  Start: {start}, End: {end}");
                    results.Add(finding);
                }
            }
        }

    }
}
