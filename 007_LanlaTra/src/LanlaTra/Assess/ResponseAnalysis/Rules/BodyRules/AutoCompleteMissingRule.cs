/*
 * Scans an HTML response body for form elements and reports each form whose opening tag does not
 * switch autocomplete off. Evaluate first collects every form with the broad pattern. It then
 * tests each match against the narrower autocomplete-off pattern. For each remaining form it
 * yields one finding carrying the truncated form markup and an offset range. Because Evaluate is
 * an iterator, no matching or logging happens until the caller enumerates the results.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class AutoCompleteMissingRule : DisableAwareRule, IBodyRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AutoCompleteMissingRule");

        // property names on sensors
        private const string AutoCompleteMissingPropName = "html";
        private const string AutoCompleteMissingPropStartName = "start";
        private const string AutoCompleteMissingPropEndName = "end";

        // patterns for analyzing response body
        private const string AutoCompleteAllFormPattern = "<form[^>]*(\\/?)>(.*?)</form>";
        /// <summary>
        /// Quotes around off are optional, so autocomplete=off, 'off' and "off" all match, but the
        /// attribute must be preceded by a space inside the opening tag.
        /// </summary>
        private const string AutoCompleteOffFormPattern = "<form[^>]* autocomplete=(\\\"|\\'?)(off)(\\\"|\\'?)[^>]*(\\/?)>(.*?)</form>";

        /// <summary>
        /// Regex with `Compiled` option for any form
        /// </summary>
        private static readonly Regex RegexAllFormPattern = new(AutoCompleteAllFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Regex with `Compiled` option for form with `autocomplete="off"`
        /// </summary>
        private static readonly Regex RegexAutocompleteOffPattern = new(AutoCompleteOffFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);


        public string Name => "autocomplete-missing";
        public bool Enabled => IsEnabled;

        public AutoCompleteMissingRule(IConfiguration config) : base("autocomplete-missing", config)
        {
        }

        /// <summary>
        /// Evaluates the body of the <see cref="ResponseDefinition"/> for usage of autocomplete
        /// </summary>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            if (!Enabled)
            {
                yield break;
            }

            var matches = RegexAllFormPattern.Matches(responseBody);
            if (matches.Count <= 0)
            {
                yield break;
            }

            foreach (Match match in matches)
            {
                if (RegexAutocompleteOffPattern.IsMatch(match.Value))
                {
                    continue;
                }

                // trim the value down
                var trimmedValue = match.Value.Length > 1000 ? $"{match.Value.Substring(0, 1000)}..." : match.Value;

                var start = 0;
                // Offsets are relative to the matched form, not the whole body: start is always 0
                // and end is the index of the first '>', so for "<form id=a>" end is 10.
                var end = start + match.Value.IndexOf('>');

                Logger.Debug(() => 
                    $"SensorFinding [{Name}] found for: {response.RequestUrl}.  Start: {start}, End: {end}");

                var finding = new FindingSensors(Name);

                finding.Properties.Add(AutoCompleteMissingPropName, trimmedValue);

                finding.Properties.Add(AutoCompleteMissingPropStartName, start.ToString());
                finding.Properties.Add(AutoCompleteMissingPropEndName, end.ToString());

                yield return finding;
            }
        }
    }
}
