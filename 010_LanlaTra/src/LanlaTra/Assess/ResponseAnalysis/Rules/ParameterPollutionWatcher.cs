using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class ParameterPollutionWatcher
    {
        /// <summary>
        /// Counts every opening form tag; the optional "/?" lets self-closing tags match too.
        /// </summary>
        private static readonly Regex RegexFormPattern =
            new Regex(@"<form[^>]*(\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// An action counts only if its first character after an optional quote is a word
        /// character, "." or "/"; an empty action or one starting with "#" or "?" is treated as
        /// missing.
        /// </summary>
        private static readonly Regex RegexFormPatternContainsAction =
            new Regex( @"<form[^>]* action=(\""?|\'?)(\w|\.|/)(\""?|\'?)[^>]*(\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string ParamPollutionPropName = "html";
        private const string ParamPollutionStart = "start";
        private const string ParamPollutionEnd = "end";

        /// <summary>
        /// Check the given response for a form without an action, which raises the
        /// parameter-pollution finding.
        /// </summary>
        /// <param name="response">response definition</param>
        /// <param name="results">results list to add to if finding is detected</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            // Responses flagged as safe file types are never scanned.
            if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
            {
                return;
            }

            //if the response body doesn't contain anything, don't check, exit the watcher
            if (string.IsNullOrEmpty(response?.ResponseBody))
            {
                return;
            }

            var matches = RegexFormPattern.Matches(response.ResponseBody);

            //check number of Form Matches
            if (matches.Count <= 0)
            {
                return;
            }

            //if every form contains an action, there is nothing to report
            if (RegexFormPatternContainsAction.Matches(response.ResponseBody).Count >= matches.Count)
            {
                return;
            }

            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];

                //a form with an action is not reported
                if (RegexFormPatternContainsAction.IsMatch(match.Value))
                {
                    continue;
                }

                Logging.LogDebug(() =>
                    $"SensorFinding [parameter-pollution] found for: {response.RequestUrl}");

                // Start and end are character offsets of the form tag in the body, e.g. a
                // 20-character tag at index 100 gives 100 and 120.
                var start = match.Index;
                var end = match.Index + match.Length;

                var finding = ResponseAnalyzer.CreateFinding("parameter-pollution", response);
                // The whole response body is stored so the offsets can locate the form.
                finding.Properties.Add(ParamPollutionPropName, response.ResponseBody);
                finding.Properties.Add(ParamPollutionStart, start.ToString());
                finding.Properties.Add(ParamPollutionEnd, end.ToString());

                results.Add(finding);
                // Only the first form without an action is reported per response.
                return;
            }
        }
    }
}
