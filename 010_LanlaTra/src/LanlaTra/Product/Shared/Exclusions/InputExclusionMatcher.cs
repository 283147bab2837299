/*
 * Extends URL exclusion matching with a test on the input name. The constructor turns the
 * exclusion's input name into an anchored regex, and MatchesInputName tests names against it. When
 * no regex is built, every name test returns false. That happens for body or querystring inputs,
 * for a missing input name, or when regex creation fails.
 */
using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;

namespace LanlaTra.Product.Shared.Exclusions
{
    public class InputExclusionMatcher : UrlExclusionMatcher
    {
        private Regex InputNameMatch { get; }

        public InputExclusion InputExclusion { get; }

        private static readonly ILogger Logger = NLogManager.CreateLogger("InputExclusionMatcher");

        private static readonly TimeSpan MatcherTimeout = TimeSpan.FromMilliseconds(1000);

        public InputExclusionMatcher(InputExclusion exclusion, string mode, string ruleId) : base(exclusion)
        {
            InputExclusion = exclusion;

            ExclusionInputType inputType = exclusion.InputType;
            // body and querystring inputs do not need an input name, but other inputs do
            if (inputType == ExclusionInputType.Body ||
                    inputType == ExclusionInputType.QueryString)
            {
                // Returning here leaves InputNameMatch null, so MatchesInputName is false for
                // these types.
                return;
            }

            if (exclusion.InputName == null
                || string.IsNullOrEmpty(exclusion.InputName))
            {
                Logger.Warn("Could not create matcher for exclusion '" + exclusion.Name +
                                "' with null input name for mode '" +
                                mode + "' and rule '" + ruleId + "'.");
                return;
            }

            string inputNameRegex;
            // "*" becomes ".*" and matches any name. Other names are anchored so the whole name
            // must match: "id" becomes "^id$", which matches "id" but not "userid", and "^id" only
            // gains the trailing "$".
            if (exclusion.InputName == "*")
            {
                inputNameRegex = ".*";
            }
            else
            {
                inputNameRegex = exclusion.InputName;
                if (!inputNameRegex.StartsWith("^"))
                {
                    inputNameRegex = "^" + inputNameRegex;
                }

                if (!inputNameRegex.EndsWith("$"))
                {
                    inputNameRegex = inputNameRegex + "$";
                }
            }

            // If creation fails, InputNameMatch stays null and the matcher never matches a name.
            if (TryCreateRegex(exclusion.Name, inputNameRegex, mode, ruleId, out var nameMatch))
            {
                InputNameMatch = nameMatch;
            }
        }

        public bool MatchesInputName(string inputName)
        {
            // A null or empty name never matches, even with the "*" pattern.
            if (InputNameMatch is null || string.IsNullOrEmpty(inputName))
            {
                return false;
            }
            try
            {
                return InputNameMatch.IsMatch(inputName);
            }
            catch (RegexMatchTimeoutException e)
            {
                // A timeout is logged and then treated as no match.
                Logger.Warn($"Input exclusion '{InputExclusion?.InputName}' evaluation "
                                + $"timed out after {e.MatchTimeout.TotalMilliseconds}ms.");
            }

            return false;
        }
    }
}
