/*
 * Finds HTML form tags in a response body that have no usable action attribute. Evaluate checks
 * several conditions first: the rule is enabled, the response's file-type flag is set, at least
 * one form tag exists, and fewer action-bearing forms than forms are found across the whole body.
 * It then tests each form tag on its own and yields one finding per tag without an action. Each
 * finding holds the full body and that tag's start and end offsets. Findings are produced lazily,
 * so nothing runs until the result is enumerated.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class ParameterPollutionRule : DisableAwareRule,IBodyRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ParameterPollutionRule");

        private const string ParamPollutionPropName = "html";
        private const string ParamPollutionStart = "start";
        private const string ParamPollutionEnd = "end";

        private static readonly Regex RegexFormPattern = new Regex("<form[^>]*(\\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The action value must begin with a word character, a dot or a slash, after an optional
        /// quote, so a tag with action="" counts as lacking an action.
        /// </summary>
        private static readonly Regex RegexFormPatternContainsAction = new Regex("<form[^>]* action=(\\\"?|\\'?)(\\w|\\.|/)(\\\"?|\\'?)[^>]*(\\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public string Name => "parameter-pollution";

        public bool Enabled => IsEnabled;

        public ParameterPollutionRule(IConfiguration config) : base("parameter-pollution", config)
        {
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            // When the counts are equal, for example three forms and three action matches, no tag
            // is examined.
            if (Enabled
                && response.IsFileTypeSafeAgainstParamPollAndClickjacking
                && RegexFormPattern.Matches(responseBody) is MatchCollection matches && matches.Count > 0
                && RegexFormPatternContainsAction.Matches(responseBody).Count < matches.Count)
            {
                for (int i = 0; i < matches.Count; i++)
                {
                    var match = matches[i];
                    if (!RegexFormPatternContainsAction.IsMatch(match.Value))
                    {
                        Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                        var finding = new FindingSensors(Name);
                        finding.Properties.Add(ParamPollutionPropName, responseBody);
                        var startPos = match.Index;
                        finding.Properties.Add(ParamPollutionStart, startPos.ToString());
                        // The end offset is exclusive; a tag found at index 10 with length 6 gives
                        // start 10 and end 16.
                        var endPos = match.Index + match.Length;
                        finding.Properties.Add(ParamPollutionEnd, endPos.ToString());
                        yield return finding;
                    }
                }
            }
        }
    }
}
