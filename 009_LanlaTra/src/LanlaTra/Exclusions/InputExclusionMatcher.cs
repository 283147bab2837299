using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
	/// <summary>
	/// Matches input names against the name specified in an input exclusion. If the exclusion name is empty, matches nothing.
	/// </summary>
	public class InputExclusionMatcher : UrlExclusionMatcher
	{
		private readonly Regex inputKeyRegex;

		private readonly InputExclusion inputExclusion;

		/// <summary>
		/// The regex to match input keys against.
		/// </summary>
		private Regex InputKeyRegex => inputKeyRegex;

		/// <summary>
		/// The input excluded from application.
		/// </summary>
		public InputExclusion InputExclusion => inputExclusion;

		/// <summary>
		/// Creates a new InputExclusionMatcher and matches input key names and request input to the input exclusion.
		/// </summary>
		/// <param name="exclusion">An input exclusion.</param>
		public InputExclusionMatcher(InputExclusion exclusion) : base(exclusion)
		{
			inputExclusion = exclusion;
			// With no input name the regex stays null, so this matcher never matches an input.
			if (!string.IsNullOrEmpty(exclusion.InputName))
			{
				// Both "*" and ".*" become an unanchored ".*", which matches any name; every other
				// value is escaped and anchored, so "user.id" matches only "user.id" or "USER.ID",
				// never "userXid" or "user.id2".
				this.inputKeyRegex = new Regex(
					exclusion.InputName == ".*" || exclusion.InputName == "*" ? ".*" : "^" + Regex.Escape(exclusion.InputName) + "$",
					RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline
				);
			}
		}

		/// <summary>
		/// Returns true if the input name is excluded.
		/// </summary>
		/// <param name="inputName">The input to check.</param>
		/// <returns>True if this input should be excluded from Telrario instrumentation.</returns>
		public bool MatchesInputName(string inputName)
		{
			// An empty or null name never matches, even under a wildcard rule.
			if (string.IsNullOrEmpty(InputExclusion.InputName) || this.InputKeyRegex == null || string.IsNullOrEmpty(inputName))
			{
				return false;
			}

			return InputKeyRegex.IsMatch(inputName);
		}
	}
}
