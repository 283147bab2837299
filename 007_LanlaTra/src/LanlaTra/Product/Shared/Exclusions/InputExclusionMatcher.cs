/*
 * Builds a case-insensitive regex from one input exclusion and tests input names against it. The
 * constructor picks the pattern and compiles it once through TryCreateRegex, and MatchesInputName
 * then reads the stored regex. When no regex was built, every name check returns false: this
 * covers body or query-string inputs, an empty name, and a pattern that fails to compile.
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
        private static readonly ILogger Logger = NLogManager.CreateLogger("InputExclusionMatcher");
        /// <summary>
        /// Limits each match to one second; a longer run throws RegexMatchTimeoutException, which
        /// MatchesInputName logs as a warning and turns into a false result.
        /// </summary>
        private static readonly TimeSpan MatcherTimeout = TimeSpan.FromMilliseconds(1000);

        private Regex InputNameMatch { get; }

        public InputExclusion InputExclusion { get; }

        public InputExclusionMatcher(InputExclusion exclusion, string mode, string ruleId) : base(exclusion)
        {
            InputExclusion = exclusion;
            switch (exclusion.InputType)
            {
                case ExclusionInputType.BODY:
                case ExclusionInputType.QUERYSTRING:
                    return;
                default:
                    break;
            }

            if (exclusion.InputName == null || string.IsNullOrEmpty(exclusion.InputName))
            {
                Logger.Warn($"Could not create matcher for exclusion '{exclusion.Name}' with null input name for mode '{mode}' and rule '{ruleId}'.");
                return;
            }

            string regexString;
            if (exclusion.InputName == "*")
            {
                regexString = ".*";
            }
            else
            {
                // Anchors the name so it must match the whole input: "user.*" becomes "^user.*$",
                // and an already anchored "^id$" is left unchanged.
                regexString = exclusion.InputName;
                if (!regexString.StartsWith("^"))
                {
                    regexString = '^' + regexString;
                }
                if (!regexString.EndsWith("$"))
                {
                    regexString += '$';
                }
            }

            if (TryCreateRegex(exclusion.Name, regexString, mode, ruleId, out Regex inputNameMatch))
            {
                InputNameMatch = inputNameMatch;
            }
        }

        public bool MatchesInputName(string inputName)
        {
            var match = InputNameMatch;
            // An empty or null name returns false without running the regex.
            if (match is null || string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            try
            {
                return InputNameMatch.IsMatch(inputName);
            }
            catch (RegexMatchTimeoutException)
            {
                Logger.Warn($"Input exclusion '{InputExclusion?.InputName}' evaluation timed out after {MatcherTimeout.TotalMilliseconds}ms.");
            }

            return false;
        }

        private static bool TryCreateRegex(string exclusionName, string pattern, string mode, string ruleId, out Regex? regex)
        {
            try
            {
                // Singleline lets '.' also match newlines, so the ".*" pattern built for "*" also
                // covers names that contain line breaks.
                regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline, MatcherTimeout);
                return true;
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so one bad exclusion pattern does not make
                // the constructor throw; InputNameMatch then stays null.
                Logger.Error($"Error creating Regex for input exclusion '{exclusionName}' with pattern '{pattern}' for mode '{mode}' and rule '{ruleId}'. Error: {e}");
            }

            regex = null;
            return false;
        }
    }
}
