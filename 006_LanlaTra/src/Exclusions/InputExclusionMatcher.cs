using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    /// <summary>
    /// Extends URL matching with an optional input-name match; both are combined by
    /// InputExclusionProcessor.
    /// </summary>
    public class InputExclusionMatcher : UrlExclusionMatcher
    {
        private Regex InputNameMatch { get; }

        public InputExclusion InputExclusion { get; }

        public InputExclusionMatcher(InputExclusion exclusion) : base(exclusion)
        {
            InputExclusion = exclusion;

            // Input name
            if (!string.IsNullOrEmpty(exclusion.InputName))
            {
                string regex;
                // Support ".*" as a value that matches any possible name
                if (exclusion.InputName == ".*" || exclusion.InputName == "*")
                {
                    // Match 0 or more of any character
                    regex = ".*";
                }
                else
                {
                    // Exact match
                    regex = "^" + Regex.Escape(exclusion.InputName) + "$";
                }

                // Built once per matcher; stays null when no InputName is configured, which makes
                // MatchesInputName always false.
                InputNameMatch = new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            }
        }

        /// <summary>
        /// Determines if a <code>name</code> of an input exclusion matches this instance input name (via regex)
        /// </summary>
        /// <param name="inputName">Name of the input.</param>
        /// <returns><see langword="true"/> if the provided <code>inputName</code> matches this instance input name via regex.</returns>
        public bool MatchesInputName(string inputName)
        {
            // A null or empty incoming name never matches, even against the wildcard.
            if (string.IsNullOrEmpty(InputExclusion.InputName) || InputNameMatch == null || string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            return InputNameMatch.IsMatch(inputName);
        }
    }
}
