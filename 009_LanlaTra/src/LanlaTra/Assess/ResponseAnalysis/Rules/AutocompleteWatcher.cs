/*
 * Flags every HTML form in a response body whose opening tag lacks autocomplete=off. CheckResponse
 * finds each <form>…</form> span and skips the spans the second pattern matches. For each
 * remaining span it adds an autocomplete-missing finding carrying the form markup and the end
 * offset of the opening tag.
 */
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class AutocompleteWatcher
    {
        /// <summary>
        /// Non-greedy and Singleline, so each match spans line breaks and runs from a &lt;form tag
        /// to the nearest following &lt;/form&gt;.
        /// </summary>
        private const string FormPattern = @"<form[^>]*(\/?)>(.*?)</form>";
        /// <summary>
        /// Needs a space before autocomplete, and the quotes around off are optional, so
        /// autocomplete=off, autocomplete='off' and autocomplete="off" all match.
        /// </summary>
        private const string AutocompletePattern = @"<form[^>]* autocomplete=(\""|\'?)(off)(\""|\'?)[^>]*(\/?)>(.*?)</form>";
        private const string HtmlProperty = "html";
        private const string StartProperty = "start";
        private const string EndProperty = "end";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            if (string.IsNullOrEmpty(response.ResponseBody))
            {
                return;
            }

            var matches = regPatternForm.Matches(response.ResponseBody);
            if (matches.Count <= 0)
            {
                return;
            }

            foreach (Match match in matches)
            {
                if (regPatternAutocomplete.IsMatch(match.Value))
                {
                    continue;
                }

                const string ruleId = "autocomplete-missing";
                // Form markup longer than 1000 characters is cut to its first 1000 characters
                // followed by ....
                var value = match.Value.Length > 1000 ? match.Value.Substring(0, 1000) + "..." : match.Value;
                var finding = ResponseAnalyzer.CreateFinding(ruleId, response);

                // Offsets are relative to the matched form text: start is always 0 and end is the
                // index of the first >, so <form action="/a"> gives an end of 17.
                const int start = 0;
                var end = start + match.Value.IndexOf('>');
                Logging.LogDebug(() => $"SensorFinding [{ruleId}] found for: {response?.RequestUrl}.  Start: {start}, End: {end}");

                finding.Properties.Add(HtmlProperty, value);
                finding.Properties.Add(StartProperty, start.ToString());
                finding.Properties.Add(EndProperty, end.ToString());

                results.Add(finding);
            }
        }

        /// <summary>
        /// Both patterns ignore case, so &lt;FORM AUTOCOMPLETE=OFF&gt; is treated the same as the
        /// lowercase form.
        /// </summary>
        static readonly Regex regPatternForm = new Regex(FormPattern, RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex regPatternAutocomplete = new Regex(AutocompletePattern, RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }
}
