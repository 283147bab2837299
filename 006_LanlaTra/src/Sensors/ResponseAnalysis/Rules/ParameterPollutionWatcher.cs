/*
 * Reports a response whose HTML holds a form tag without a recognised action attribute. All
 * opening form tags are counted first. Only when fewer tags match the action pattern is each tag
 * re-tested on its own. The first tag that fails produces a single "parameter-pollution" finding,
 * which carries the whole body and the tag's character offsets.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class ParameterPollutionWatcher
    {
        /// <summary>
        /// This matches from "&lt;form" up to the first '&gt;', so the whole opening tag, with its
        /// attributes, becomes one match.
        /// </summary>
        private static Regex _regexFormPattern = new Regex("<form[^>]*(\\/?)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The action must be preceded by a space, and its value must start, after an optional
        /// quote, with a word character, '.' or '/'. An empty action, or one starting with another
        /// character such as '#', does not match.
        /// </summary>
        private static Regex _regexFormPatternContainsAction = new Regex(@"<form[^>]* action=(\""?|\'?)(\w|\.|/)(\""?|\'?)[^>]*(\/?)>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private const string PARAM_POLLUTION_PROP_NAME = "html";
        private const string PARAM_POLLUTION_START = "start";
        private const string PARAM_POLLUTION_END = "end";

        public static void CheckResponse(ResponseDefinition response,
            List<FindingSensors> results)
        {
            // Responses of file types flagged as safe are skipped before the body is read.
            if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
            {
                return;
            }
            if (string.IsNullOrEmpty(response?.ResponseBody))
            {
                return;
            }

            var formMatches = _regexFormPattern.Matches(response.ResponseBody);

            if (formMatches.Count > 0) // does a form exist? 
            {
                var formContainsActionMatches = _regexFormPatternContainsAction.Matches(response.ResponseBody);

                // Comparing the two counts is only a shortcut. Which tag lacks an action is found
                // by re-testing each tag below.
                if (formContainsActionMatches.Count < formMatches.Count) // is there a form without an action 
                {
                    for (int i = 0; i < formMatches.Count; i++)
                    {
                        var match = formMatches[i];
                        var test = match.Value;

                        // if it doesn't have a matching actions hit, let's flag it.
                        if (!_regexFormPatternContainsAction.IsMatch(test))
                        {
                            Logging.Log(LoggingLevel.debug, () => $"SensorFinding [parameter-pollution] found for: {response.RequestUrl}");
                            var start = match.Index;
                            var end = match.Index + match.Length;
                            var finding = ResponseAnalyzer.CreateFinding("parameter-pollution", response);
                            // The whole body is stored under "html". Start and end are offsets
                            // into it, with end exclusive: for the body "<p><form>", start is 3
                            // and end is 9.
                            finding.Properties.Add(PARAM_POLLUTION_PROP_NAME, response.ResponseBody);
                            finding.Properties.Add(PARAM_POLLUTION_START, start.ToString());
                            finding.Properties.Add(PARAM_POLLUTION_END, end.ToString());
                            results.Add(finding);
                            // One finding per response at most, even when several forms lack an
                            // action.
                            break;
                        }
                    }
                }
            }
        }
    }
}
