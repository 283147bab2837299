/*
 * Scans an HTML response body for forms and reports each form whose opening tag does not set
 * autocomplete to off, unless configuration disables the rule. The static constructor builds two
 * regexes once. The first captures every form from its opening tag to the nearest closing tag, and
 * the second checks each captured form's text. Each finding carries the form HTML, shortened if
 * long, plus start and end offsets measured within that form text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class AutoCompleteMissingRule : DisableAwareRule, IBodyRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AutoCompleteMissingRule));

        /// <summary>
        /// The lazy body match stops at the nearest closing form tag, so a form without one is
        /// never reported.
        /// </summary>
        private const string AutoCompleteAllFormPattern =
            "<form[^>]*(\\/?)>(.*?)</form>";

        private const string AutoCompleteOffFormPattern =
            "<form[^>]* autocomplete=(\\\"|\\'?)(off)(\\\"|\\'?)[^>]*(\\/?)>(.*?)</form>";

        private const string AutoCompleteMissingPropName = "html";
        private const string AutoCompleteMissingPropStartName = "start";
        private const string AutoCompleteMissingPropEndName = "end";

        private static readonly Regex RegexAllFormPattern;
        private static readonly Regex RegexAutocompleteOffPattern;
        
        public string Name => "autocomplete-missing";

        public bool Enabled => IsEnabled;

        public AutoCompleteMissingRule(IConfiguration config) : base("autocomplete-missing", config)
        {
        }
        
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            if (!Enabled) yield break;

            var matches = RegexAllFormPattern.Matches(responseBody);
            if (matches.Count <= 0) yield break;

            // Matching ignores case and uses Singleline mode, so forms may span lines and tag
            // casing does not matter.
            foreach (Match m in matches)
            {
                // A form is skipped when its tag has autocomplete set to off, either quoted or
                // unquoted and in any case.
                if (RegexAutocompleteOffPattern.IsMatch(m.Value)) continue;
                
                var start = 0;
                // The offsets are relative to the matched text, not the body. For "<form
                // id=a><input></form>", start is 0 and end is 10.
                var end = start + m.Value.IndexOf('>');
                // A 1500-character form is stored as its first 1000 characters plus "...", giving
                // 1003 characters.
                var formHtml = m.Value.Length > 1000 ? string.Concat(m.Value.Substring(0, 1000), "...") : m.Value;
                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}.  Start: {start}, End: {end}");
                var finding = new FindingSensors(Name);
                finding.Properties.Add(AutoCompleteMissingPropName, formHtml);
                finding.Properties.Add(AutoCompleteMissingPropStartName, start.ToString());
                finding.Properties.Add(AutoCompleteMissingPropEndName, end.ToString());
                yield return finding;
            }
        }

        static AutoCompleteMissingRule()
        {
            RegexAllFormPattern = new Regex(AutoCompleteAllFormPattern,
                                            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            RegexAutocompleteOffPattern = new Regex(AutoCompleteOffFormPattern,
                                            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        }
    }
}
