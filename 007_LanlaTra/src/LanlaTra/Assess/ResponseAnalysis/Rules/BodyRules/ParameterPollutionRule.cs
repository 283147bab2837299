/*
 * Flags opening HTML form tags in a response body that have no usable action attribute, since such
 * a form submits back to the current URL. Two regexes scan the body: one matches any form tag, the
 * other matches only form tags that carry an action. Each actionless tag yields one finding
 * holding the whole body and the tag's start and end offsets. Nothing is yielded when the rule is
 * disabled, the file type check fails, or no form tag is found.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class ParameterPollutionRule : DisableAwareRule, IBodyRule
    {
        public string Name => "parameter-pollution";
        public bool Enabled => IsEnabled;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ParameterPollutionRule));

        public ParameterPollutionRule(IConfiguration config) : base("parameter-pollution", config) { }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody)
        {
            if (!Enabled)
            {
                yield break;
            }

            if (!response.IsFileTypeSafeAgainstParamPollAndClickjacking)
            {
                yield break;
            }

            var matches = RegexFormPattern.Matches(responseBody);
            var count = matches.Count;
            if (count <= 0)
            {
                yield break;
            }

            // When there are at least as many action-bearing tags as form tags, every form is
            // taken to have an action and the per-tag loop is skipped.
            if (RegexFormPatternContainsAction.Matches(responseBody).Count >= count)
            {
                yield break;
            }

            for (int i = 0; i < count; i++)
            {
                var match = matches[i];
                // Each form tag is rechecked on its own text, so only the actionless ones are
                // reported.
                if (!RegexFormPatternContainsAction.IsMatch(match.Value))
                {
                    Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                    var finding = new FindingSensors(Name);
                    finding.Properties.Add(ParamPollutionPropName, responseBody);
                    var val = match.Index;
                    finding.Properties.Add(ParamPollutionStart, val.ToString());
                    // The end offset is exclusive: a tag at index 10 with length 6 gives start 10
                    // and end 16.
                    var val2 = match.Index + match.Length;
                    finding.Properties.Add(ParamPollutionEnd, val2.ToString());

                    yield return finding;
                }
            }
        }

        private const string ParamPollutionPropName = "html";
        private const string ParamPollutionStart = "start";
        private const string ParamPollutionEnd = "end";

        private static readonly Regex RegexFormPattern = new Regex("<form[^>]*(\\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The value after " action=" must begin with a word character, a dot or a slash,
        /// optionally inside quotes, so an empty value such as action="" does not count as an
        /// action.
        /// </summary>
        private static readonly Regex RegexFormPatternContainsAction = new Regex("<form[^>]* action=(\\\"?|\\'?)(\\w|\\.|/)(\\\"?|\\'?)[^>]*(\\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
