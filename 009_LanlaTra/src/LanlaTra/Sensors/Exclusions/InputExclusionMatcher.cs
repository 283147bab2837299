using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions
{
    /// <summary>
    /// Adds input-name matching on top of the url matching inherited from the base matcher.
    /// </summary>
    public class InputExclusionMatcher : UrlExclusionMatcher
    {
        /// <summary>
        /// The input regex to check for a match
        /// </summary>
        private Regex _inputRegex;

        /// <summary>
        /// The reference to the input exclusion
        /// </summary>
        public InputExclusion InputExclusion { get; private set; }

        /// <summary>
        /// Creates a new input exclusion matcher
        /// </summary>
        /// <param name="exclusion">The input exlcusion to use for matching</param>
        public InputExclusionMatcher(InputExclusion exclusion) : base(exclusion)
        {
            InputExclusion = exclusion;

            // With no input name, _inputRegex stays null, and this matcher then never matches any
            // input name.
            if (!string.IsNullOrEmpty(exclusion.InputName))
            {
                string attackInputExclusion = ".*";

                // Both "*" and ".*" act as a wildcard that matches every non-empty name.
                if (exclusion.InputName != ".*" && exclusion.InputName != "*")
                {
                    // Any other name is escaped and anchored, so it is matched literally and as a
                    // whole; for example "id" matches "ID" but not "userid".
                    attackInputExclusion = "^" + Regex.Escape(exclusion.InputName) + "$";
                }

                // IgnoreCase makes input names match regardless of case. The pattern is built once
                // per exclusion and reused for every check.
                _inputRegex = new Regex(
                    attackInputExclusion,
                    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            }
        }

        /// <summary>
        /// Determines if the attack input matches
        /// with the input exclusion name
        /// </summary>
        /// <param name="inputName">The attack input name</param>
        /// <returns>True if the input name matches the exclusion</returns>
        public bool MatchesInputName(string inputName)
        {
            // An empty incoming name never matches, even against the wildcard, so unnamed inputs
            // are never excluded by name.
            if (string.IsNullOrEmpty(InputExclusion.InputName) || _inputRegex == null || string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            return _inputRegex.IsMatch(inputName);
        }
    }
}
