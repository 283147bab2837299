/*
 * Flags a page containing a form tag with no usable action attribute, adding at most one
 * "parameter-pollution" finding per response. Responses of file types marked safe, or with an
 * empty body, are skipped. Otherwise the first action-less tag is reported, with the whole body
 * and its start and end offsets, but only when fewer form tags have an action than there are form
 * tags.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using LanlaTra.Model.Trace;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public static class ParameterPollutionWatcher
    {
        private const string html = "html";
        private const string start = "start";
        private const string end = "end";
        
        // search response body for '<form' tags
        private static Regex rxFormTags = new Regex(@"<form[^>]*(\/?)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);  

        // search response body for '<form' with action attribute (<form>s without an action name are ignored)
        private static Regex rxFormsWithAction = new Regex(@"<form[^>]* action=(\""?|\'?)(\w|\.|/)(\""?|\'?)[^>]*(\/?)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// An action counts only if "action=" follows a space and, after an optional quote, starts
        /// with a letter, digit, underscore, "." or "/"; action="" or action="#" counts as missing.
        /// </summary>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> results)
        {
            
            if (response.IsFileTypeSafeAgainstParamPollAndClickjacking)
            {
                return;
            }

            if (string.IsNullOrEmpty(response.ResponseBody))
            {
                return;
            }

            // Each action-pattern match is itself a form tag, so equal counts mean every form has
            // an action.
            MatchCollection formMatches = rxFormTags.Matches(response.ResponseBody);

            //if more forms without action then with action, fire off
            if (formMatches.Count <= 0 || rxFormsWithAction.Matches(response.ResponseBody).Count >= formMatches.Count)
            {
                return;
            };
            
            for (int i = 0; i < formMatches.Count; i++)
            {
                Match m = formMatches[i];
                if (rxFormsWithAction.IsMatch(m.Value))
                {
                    continue;
                }

                Logging.LogDebug(() => "SensorFinding [parameter-pollution] found for: " + response.RequestUrl);

                //calculate the start and end indices of the match
                int matchStart = m.Index;
                // The end is exclusive: for a body beginning "<form method=post>", start is 0 and
                // end is 18.
                int matchEnd = m.Index + m.Length;

                FindingSensors finding = ResponseAnalyzer.CreateFinding("parameter-pollution", response);
                finding.Properties.Add(html, response.ResponseBody);
                finding.Properties.Add(start, matchStart.ToString());
                finding.Properties.Add(end, matchEnd.ToString());
                results.Add(finding);
                break;
            }
        }
    }
}
