/*
 * Reports a form tag in an HTML response body that has no recognised action attribute, at most
 * once per response. A count comparison can skip the per-tag loop; otherwise the first tag without
 * an action yields a finding holding the whole body plus that tag's start and end offsets.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class ParameterPollutionWatcher
    {
        private static readonly Regex RegexFormPattern = new Regex(
            @"<form[^>]*(\/?)>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        /// <summary>
        /// After an optional quote, the first character of the action value must be a word
        /// character, dot or slash, so action="" does not count; the attribute must also be
        /// preceded by a space.
        /// </summary>
        private static readonly Regex RegexFormPatternContainsAction = new Regex(
            @"<form[^>]* action=(\""?|\'?)(\w|\.|/)(\""?|\'?)[^>]*(\/?)>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase
        );

        private const string ParamPollutionPropName = "html";
        private const string ParamPollutionStart = "start";
        private const string ParamPollutionEnd = "end";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            if (response.IsFileTypeSafeAgainstParamPollAndClickjacking) return;
            if (string.IsNullOrEmpty(response?.ResponseBody)) return;
            var matches = RegexFormPattern.Matches(response.ResponseBody);
            if (matches.Count <= 0) return;
            // Both patterns stop at the first '>', so each action match lies inside one form tag;
            // as many action matches as form tags means no tag lacks one.
            if (RegexFormPatternContainsAction.Matches(response.ResponseBody).Count >= matches.Count)
                return;
            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];

                if (RegexFormPatternContainsAction.IsMatch(match.Value)) continue;

                Logging.LogDebug(() => $"SensorFinding [parameter-pollution] found for: {response.RequestUrl}");
                var index = match.Index;
                // End is exclusive: a tag of length 18 at index 10 gives start 10 and end 28.
                var end = match.Index + match.Length;

                var finding = ResponseAnalyzer.CreateFinding("parameter-pollution", response);
                finding.Properties.Add(ParamPollutionPropName, response.ResponseBody);
                finding.Properties.Add(ParamPollutionStart, index.ToString());
                finding.Properties.Add(ParamPollutionEnd, end.ToString());
                results.Add(finding);
                // Returning here keeps the rule to one finding per response, even when later forms
                // also lack an action.
                return;
            }
        }
    }
}
