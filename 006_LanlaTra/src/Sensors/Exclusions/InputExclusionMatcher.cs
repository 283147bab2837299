/*
 * Extends a URL matcher with an input-name test, built once from the exclusion's InputName.
 */
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.Exclusions;

namespace LanlaTra.Sensors.Exclusions {
    public class InputExclusionMatcher : UrlExclusionMatcher {
        public InputExclusionMatcher(InputExclusion exclusion) : base(exclusion) {

            InputExclusion = exclusion;
            
            if(!string.IsNullOrEmpty(exclusion.InputName)) { 
                // '*' and '.*' both become a match-anything pattern. Any other name is escaped and
                // anchored, so "user.id" gives ^user\.id$, which matches "USER.ID" but not
                // "user_id" or "user.ids".
                var pattern = exclusion.InputName == ".*" || exclusion.InputName == "*"
                              ? ".*"
                              : "^" + Regex.Escape(exclusion.InputName) + "$";
                InputNameMatch = new Regex(
                    pattern,
                    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            }


        }

        public InputExclusion InputExclusion { get; private set; }
        private Regex InputNameMatch { get; set; }

        public bool MatchesInputName(string inputName) {
            // Nothing matches when the exclusion has no InputName or the tested name is empty, so
            // even a wildcard needs a non-empty input name.
            if (string.IsNullOrEmpty(InputExclusion.InputName) || InputNameMatch == null || string.IsNullOrEmpty(inputName)) return false;
            return InputNameMatch.IsMatch(inputName);
        }
    }
}
