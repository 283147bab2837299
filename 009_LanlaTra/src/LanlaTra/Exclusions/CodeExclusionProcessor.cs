/*
 * Indexes code exclusions by mode and rule id when constructed, then answers whether a stack trace
 * is excluded for a given rule. The constructor passes each exclusion to AddExclusion.
 * AddExclusion files it in the protect map, the assess map, or both. The key is each listed rule
 * id, or "all-rules" when that mode's rule list is null or empty. IsCodeExclusion picks a map by
 * mode and checks the "all-rules" entries before those for ruleId. It leaves stack matching to
 * ExclusionProcessor.MatchesCodeStack.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
	public class CodeExclusionProcessor
	{
		/// <summary>
		/// Set once in the constructor after the maps are filled. Nothing else in this class
		/// changes the maps, so the flags stay in step with them.
		/// </summary>
		private readonly bool _hasProtectExclusions;

		private readonly bool _hasAssessExclusions;

		/// <summary>
		/// Keyed by assessment rule id or "all-rules"; each list keeps exclusions in the order they
		/// were given.
		/// </summary>
		private readonly Dictionary<string, List<CodeExclusion>> _assessExclusions = new Dictionary<string, List<CodeExclusion>>();

		private readonly Dictionary<string, List<CodeExclusion>> _protectExclusions = new Dictionary<string, List<CodeExclusion>>();

		public CodeExclusionProcessor(IList<CodeExclusion> codeExclusions)
		{
			if (codeExclusions != null && codeExclusions.Count > 0)
			{
				foreach (CodeExclusion exclusion in codeExclusions)
				{
					AddExclusion(exclusion);
				}
			}
			_hasProtectExclusions = _protectExclusions.Count > 0;
			_hasAssessExclusions = _assessExclusions.Count > 0;
		}

		public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			// Any mode other than Protect reads the assess map.
			Dictionary<string, List<CodeExclusion>> exclusions = (mode == ExclusionMode.Protect) ? _protectExclusions : _assessExclusions;
			if (exclusions.Count == 0)
			{
				return false;
			}
			// A null or empty stack has no frames to match, so it is never excluded.
			if (stack == null || stack.Count == 0)
			{
				return false;
			}
			List<CodeExclusion> matches;
			// Exclusions with no rule list apply to every rule, so they are tried before the
			// rule-specific ones.
			if (exclusions.TryGetValue("all-rules", out matches) && matches.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
			{
				return true;
			}
			if (exclusions.TryGetValue(ruleId, out matches) && matches.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
			{
				return true;
			}
			return false;
		}

		public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
		{
			Dictionary<string, List<CodeExclusion>> exclusions = (mode == ExclusionMode.Protect) ? _protectExclusions : _assessExclusions;
			if (exclusions.Count == 0)
			{
				return false;
			}
			List<CodeExclusion> matches;
			if (exclusions.TryGetValue("all-rules", out matches) && matches.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
			{
				return true;
			}
			if (exclusions.TryGetValue(ruleId, out matches) && matches.Exists(exclusion => ExclusionProcessor.MatchesCodeStack(exclusion, stack)))
			{
				return true;
			}
			return false;
		}

		private void AddExclusion(CodeExclusion exclusion)
		{
			// Exclusions whose Modes is null or empty are dropped and reach neither map.
			if (!ExclusionProcessor.IsValid(exclusion))
			{
				return;
			}
			bool isAssess = exclusion.Modes.Contains("assess");
			// Example: Modes ["assess","defend"], empty AssessmentRules and Rules
			// ["sql-injection"] files the exclusion under "all-rules" in the assess map and under
			// "sql-injection" in the protect map.
			bool assessAllRules = isAssess && (exclusion.AssessmentRules == null || exclusion.AssessmentRules.Count == 0);
			bool protectAllRules = exclusion.Modes.Contains("defend") && (exclusion.Rules == null || exclusion.Rules.Count == 0);
			if (assessAllRules)
			{
				Add(_assessExclusions, "all-rules", exclusion);
			}
			if (protectAllRules)
			{
				Add(_protectExclusions, "all-rules", exclusion);
			}
			// Assessment rule ids are indexed only when "assess" is in Modes, and protect rule ids
			// only when "defend" is.
			if (exclusion.AssessmentRules != null && isAssess)
			{
				foreach (string text in exclusion.AssessmentRules)
				{
					Add(_assessExclusions, text, exclusion);
				}
			}
			if (exclusion.Rules != null && exclusion.Modes.Contains("defend"))
			{
				foreach (string arg in exclusion.Rules)
				{
					Add(_protectExclusions, arg, exclusion);
				}
			}
		}

		public bool HasExclusions(ExclusionMode mode)
		{
			// Any mode other than Assess reports the protect flag.
			return (mode != ExclusionMode.Assess) ? _hasProtectExclusions : _hasAssessExclusions;
		}

		private static void Add(Dictionary<string, List<CodeExclusion>> exclusions, string key, CodeExclusion exclusion)
		{
			// Creates the list the first time a key is used; a key listed twice in one exclusion
			// adds that exclusion twice.
			if (!exclusions.ContainsKey(key))
			{
				exclusions[key] = new List<CodeExclusion>();
			}
			exclusions[key].Add(exclusion);
		}
	}
}
