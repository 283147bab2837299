using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using System.Text.RegularExpressions;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    /// <summary>
    /// Fires when autocomplete='off' isn't set, or set incorrectly, on sensitive input fields.
    /// </summary>
    public class AutoCompleteMissingRule : DisableAwareRule, IBodyRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AutoCompleteMissingRule");

        /// <summary>
        /// Singleline with the lazy body lets a form span lines while each match ends at the
        /// nearest closing form tag.
        /// </summary>
        private const string AutoCompleteAllFormPattern = @"<form[^>]*(\/?)>(.*?)</form>";
        /// <summary>
        /// Matches only when the attribute follows a space inside the opening tag; "off" may be
        /// unquoted, single- or double-quoted, in any case.
        /// </summary>
        private const string AutoCompleteOffFormPattern = @"<form[^>]* autocomplete=(\""|\'?)(off)(\""|\'?)[^>]*(\/?)>(.*?)</form>";

        private const string AutoCompleteMissingPropName = "html";
        private const string AutoCompleteMissingPropStartName = "start";
        private const string AutoCompleteMissingPropEndName = "end";

        private static readonly Regex RegexAllFormPattern = new Regex(AutoCompleteAllFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex RegexAutocompleteOffPattern = new Regex(AutoCompleteOffFormPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public string Name => "autocomplete-missing";

        public bool Enabled => IsEnabled;

        public AutoCompleteMissingRule(IConfiguration config) : base("autocomplete-missing", config)
        { }

        /// <summary>
        /// Evaluates BodyRule on response.
        /// </summary>
        /// <param name="response">response object</param>
        /// <param name="responseBody">response body after decoding</param>
        /// <returns>sensor findings</returns>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            if (!Enabled)
            {
                yield break;
            }

            // Regex.Matches throws on a null body; an empty body yields no findings.
            var matches = RegexAllFormPattern.Matches(responseBody);
            if (matches.Count <= 0)
            {
                yield break;
            }

            // Evaluate all forms in the response body.
            foreach (Match match in matches)
            {
                // Only the form text is tested, and only its opening tag can satisfy the pattern,
                // so autocomplete on inputs is ignored.
                if (RegexAutocompleteOffPattern.IsMatch(match.Value))
                {
                    continue;
                }

                // We found a "naked" (autocomplete isn't set to a sane value) form.  Note, this rule does not evaluate the field inputs to determine if autocomplete is an issue.
                var truncated = match.Value.Length > 1000
                    ? match.Value.Substring(0, 1000) + "..."
                    : match.Value;

                var start = 0;
                // Offset of the first '>' within the matched form, not within the body; for "<form
                // id=a>" this is 10.
                var end = start + match.Value.IndexOf('>');

                Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}.  Start: {start}, End: {end}");

                var finding = new FindingSensors(Name);
                finding.Properties.Add(AutoCompleteMissingPropName, truncated);
                finding.Properties.Add(AutoCompleteMissingPropStartName, start.ToString());
                finding.Properties.Add(AutoCompleteMissingPropEndName, end.ToString());

                yield return finding;
            }
        }
    }
}
