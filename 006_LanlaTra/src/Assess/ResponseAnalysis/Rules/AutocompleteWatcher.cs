/*
 * Flags each HTML form in a response body that does not turn autocomplete off. It adds one
 * autocomplete-missing finding per such form, holding the form's markup and the span of its
 * opening tag. ResponseAnalyzer.Analyze calls it when the rule is enabled and the content is HTML
 * or untyped.
 */
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;
using LanlaTra.ObservedPath;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules {
    
    /// <summary>
    /// Autocomplete
    /// 
    /// Categories:
    //  http://cwe.mitre.org/data/definitions/522.html
    //  http://capec.mitre.org/data/definitions/59.html
    /// </summary>
    public static class AutocompleteWatcher {

        /// <summary>
        /// The lazy (.*?) with Singleline pairs each &lt;form with the nearest following
        /// &lt;/form&gt;, even across lines. The off pattern needs a space before autocomplete= and
        /// accepts off either quoted or bare, in any case.
        /// </summary>
        private const string AUTOCOMPLETE_All_FORM_PATTERN = "<form[^>]*(\\/?)>(.*?)</form>";
        private const string AUTOCOMPLETE_OFF_FORM_PATTERN = "<form[^>]* autocomplete=(\\\"|\\'?)(off)(\\\"|\\'?)[^>]*(\\/?)>(.*?)</form>";
        
        private const string AUTOCOMPLETE_MISSING_PROP_NAME = "html";
        private const string AUTOCOMPLETE_MISSING_PROP_START_NAME = "start";
        private const string AUTOCOMPLETE_MISSING_PROP_END_NAME = "end";
        
        private static Regex _regexAllFormPattern = new Regex(AUTOCOMPLETE_All_FORM_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static Regex _regexAutocompleteOffPattern = new Regex(AUTOCOMPLETE_OFF_FORM_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results) {
            if (string.IsNullOrEmpty(response.ResponseBody)) {
                return;
            }

            MatchCollection allFormMatches = _regexAllFormPattern.Matches(response.ResponseBody);
            if (allFormMatches.Count > 0) {
                foreach (Match formMatch in allFormMatches) {
                    if (!_regexAutocompleteOffPattern.IsMatch(formMatch.Value)) {
                        string finalValue;
                        // Caps the stored markup at 1000 characters plus "...", which keeps the
                        // finding property bounded.
                        if (formMatch.Value.Length <= 1000) {
                            finalValue = formMatch.Value;
                        } else {
                            finalValue = formMatch.Value.Substring(0, 1000) + "...";
                        }

                        FindingSensors finding = ResponseAnalyzer.CreateFinding("autocomplete-missing", response);
                        // Positions are relative to the matched form, so start is always 0 and end
                        // is the index of the first '>'. For `<form action="/x">`, end is 17.
                        int start = 0;
                        int end = start + formMatch.Value.IndexOf('>');

                        Logging.LogDebug(() => $"SensorFinding [autocomplete-missing] found for: {response?.RequestUrl}.  Start: {start}, End: {end}");

                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_NAME, finalValue);
                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_START_NAME, start.ToString());
                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_END_NAME, end.ToString());

                        results.Add(finding);
                    }
                }
            }
        }
    }

}
