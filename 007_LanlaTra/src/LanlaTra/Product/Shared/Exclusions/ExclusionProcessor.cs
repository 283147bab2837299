using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Shared.Exclusions
{
	using Assess = DalteNo.TeamServerMessages.AppCreate;
	using AssessActivity = DalteNo.TeamServerMessages.ApplicationActivity;

	public static class ExclusionProcessor
	{
		public const string AssessMode = "assess";
		public const string ProtectMode = "defend";
		public const string AllRulesKey = "all-rules";
		
		/// <summary>
		/// confirms that there's a Modes value
		/// </summary>
		/// <remarks>
		/// Doesn't trigger any mutations/actions
		/// </remarks>
		public static bool IsValid(Assess.RuleExclusion exc) 
			=> exc.Modes?.Count > 0;
		
		/// <summary>
		/// Checks if a frame in a given stack that matches a deny list within the exclusion
		/// Expects a modified frame style in  module!class.method format
		/// </summary>
		/// <remarks>
		/// This is used for when we're applying priority policy to bootstrap policy
		/// </remarks>
		public static bool MatchesCodeStack(
			this Assess.CodeExclusion exclusion, 
			IReadOnlyList<AssessActivity.ProtectionRuleSampleStackTraceElement> stack)
		{
			// Stops at the first frame that holds any denylisted fragment. An empty stack or an
			// empty denylist always returns false.
			for (int s = 0; s < stack.Count; ++s)
			{
				// Fragments are matched against the frame's ToString text, so its format decides
				// what can match.
				var sVal = stack[s].ToString();
				for (int d = 0; d < exclusion.Denylist.Count; ++d)
				{
					// This is an ordinal, case-sensitive substring test. An empty fragment matches
					// every frame, because IndexOf returns 0 for it.
					if (sVal.IndexOf(exclusion.Denylist[d], StringComparison.Ordinal) >= 0)
					{
						return true;
					}
				}
			}
			return false;			
		}

		/// <summary>
		/// Checks if a frame in a given stack that matches a deny list within the exclusion
		/// Expects a modified frame style in  module!class.method format
		/// </summary>
		public static bool MatchesCodeStack(
			this Assess.CodeExclusion exclusion, IReadOnlyList<string> stack)
		{
			// Same matching rule as the frame overload, applied to strings that are already
			// formatted.
			for (int s = 0; s < stack.Count; ++s)
			{
				var sVal = stack[s];
				for (int d = 0; d < exclusion.Denylist.Count; ++d)
				{
					if (sVal.IndexOf(exclusion.Denylist[d], StringComparison.Ordinal) >= 0)
					{
						return true;
					}
				}
			}
			return false;
		}
	}
}
