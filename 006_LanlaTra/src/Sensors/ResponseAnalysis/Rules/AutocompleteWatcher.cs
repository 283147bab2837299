/*
 * Reports each HTML form in a response body that does not turn autocomplete off. One regex
 * collects form blocks from the opening tag lazily to the nearest closing tag, across line breaks
 * and in any case. A second regex is tested against each block's own text, and every block that
 * fails becomes an autocomplete-missing finding. Each finding carries the form markup plus start
 * and end properties.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using DalteNo.Utilities;
using DalteNo.SensorsMessages;

using LanlaTra.Model.Trace;

/// This set of rules looks for forms that do not have autocomplete disabled, which creates
/// a cache-based security risk.

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class AutocompleteWatcher
    {
        //Match form instances.
        private const string AUTOCOMPLETE_All_FORM_PATTERN = "<form[^>]*(\\/?)>(.*?)</form>";

        //Match form instances with autocomplete off.
        private const string AUTOCOMPLETE_OFF_FORM_PATTERN = "<form[^>]* autocomplete=(\\\"|\\'?)(off)(\\\"|\\'?)[^>]*(\\/?)>(.*?)</form>";

        //Telemetry names
        private const string AUTOCOMPLETE_MISSING_PROP_NAME = "html";
        /// <summary>
        /// Start is always 0, so these positions are relative to the form fragment, not to the
        /// whole body.
        /// </summary>
        private const string AUTOCOMPLETE_MISSING_PROP_START_NAME = "start";
        private const string AUTOCOMPLETE_MISSING_PROP_END_NAME = "end";

        /// <summary>
        /// Singleline lets .*? cross newlines. The lazy match means each form ends at the first
        /// closing form tag that follows it.
        /// </summary>
        private static Regex _regexAllFormPattern = new Regex(AUTOCOMPLETE_All_FORM_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Requires whitespace before autocomplete, and [^&gt;]* keeps the attribute inside the
        /// opening tag, so autocomplete=off inside the form body does not count.
        /// </summary>
        private static Regex _regexAutocompleteOffPattern = new Regex(AUTOCOMPLETE_OFF_FORM_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);


        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            // An empty body produces no findings.
            if (string.IsNullOrEmpty(response.ResponseBody))
            {
                return;
            }

            /* 1) Find instances of forkms.
             * 2) Check if missing autocomplete="off".  If so, then add to list of findings. 
             */
            MatchCollection matches = _regexAllFormPattern.Matches(response.ResponseBody);

            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    // Tested only against this form's matched text, so autocomplete=off on another
                    // form elsewhere in the page has no effect.
                    if (!_regexAutocompleteOffPattern.IsMatch(match.Value))
                    {
                        // Only keeping first 1000 characters of the form HTML
                        string htmlFRagment = (match.Value.Length > 1000) ? (match.Value.Substring(0, 1000) + "...") : match.Value;

                        FindingSensors finding = ResponseAnalyzer.CreateFinding("autocomplete-missing", response);
                        int start = 0;
                        // This is the index of the first '>' in the form text. For "<form
                        // action=x>...", the '>' is at index 14, so end is 14.
                        int end = start + match.Value.IndexOf('>');
                        
                        Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [autocomplete-missing] found for: {response?.RequestUrl}.  Start: {start}, End: {end}");
                        // The stored fragment is capped: a 1500-character form is saved as its
                        // first 1000 characters plus "...".
                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_NAME, htmlFRagment);
                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_START_NAME, start.ToString());
                        finding.Properties.Add(AUTOCOMPLETE_MISSING_PROP_END_NAME, end.ToString());

                        results.Add(finding);
                    }
                }
            }
        }
    }
}
