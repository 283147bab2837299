/*
 * Adds input-name matching to URL exclusion matching, building the exclusion's input name once in
 * the constructor into a case-insensitive whole-name regex.
 */
using DalteNo.TeamServerMessages.AppCreate;
using System.Text.RegularExpressions;

namespace LanlaTra.Exclusions
{
	public class InputExclusionMatcher : UrlExclusionMatcher
	{
		private Regex InputNameMatch { get; }

		public InputExclusion InputExclusion { get; }

		public InputExclusionMatcher(InputExclusion exclusion) : base(exclusion)
		{
			InputExclusion = exclusion;

			if (!string.IsNullOrEmpty(exclusion.InputName))
			{
				// Either wildcard form matches anything; any other name is escaped and anchored,
				// so "user.id" becomes "^user\.id$", which matches "USER.ID" but not "user.idx".
				InputNameMatch = new Regex(
					exclusion.InputName.Equals(".*") || exclusion.InputName.Equals("*")
						? ".*"
						: "^" + Regex.Escape(exclusion.InputName) + "$",
					RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
			}
		}

		public bool MatchesInputName(string inputName)
		{
			if (!string.IsNullOrEmpty(InputExclusion.InputName) && 
			    InputNameMatch != null && 
			    !string.IsNullOrEmpty(inputName))
			{
				return InputNameMatch.IsMatch(inputName);
			}

			// An empty exclusion name or an empty input name never matches.
			return false;
		}
	}
}
