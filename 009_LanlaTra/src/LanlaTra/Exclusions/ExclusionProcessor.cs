/*
 * Shared helpers for exclusions: the mode strings and "all-rules" key used for indexing, a
 * validity test, and the substring test that decides whether a stack trace hits an exclusion's
 * blacklist.
 */
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;

namespace LanlaTra.Exclusions
{
	public static class ExclusionProcessor
	{
		public const string AssessMode = "assess";

		public const string ProtectMode = "defend";

		public const string AllRulesKey = "all-rules";

		public static bool IsValid(RuleExclusion exc)
		{
			// Only the presence of modes is checked; unknown mode strings still pass.
			return exc.Modes != null && exc.Modes.Count != 0;
		}

		public static bool MatchesCodeStack(CodeExclusion exclusion, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			IList<string> blacklist = exclusion.Blacklist;
			checked
			{
				int num;
				int num2;
				for (num = 0; num < stack.Count; num++)
				{
					ProtectionRuleSampleStackTraceElement protectionRuleSampleStackTraceElement = stack[num];
					// Each frame is matched using its ToString text.
					string text = protectionRuleSampleStackTraceElement.ToString();
					for (num2 = 0; num2 < blacklist.Count; num2++)
					{
						// Ordinal, case-sensitive substring search. Entry "Foo.Bar" matches
						// "Foo.Bar.Run()" but not "foo.bar.Run()". The first hit in any frame
						// returns true.
						if (text.IndexOf(blacklist[num2], StringComparison.Ordinal) >= 0)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		public static bool MatchesCodeStack(CodeExclusion exclusion, string[] stack)
		{
			IList<string> blacklist = exclusion.Blacklist;
			checked
			{
				for (int i = 0; i < stack.Length; i++)
				{
					string text = stack[i];
					for (int j = 0; j < blacklist.Count; j++)
					{
						if (text.IndexOf(blacklist[j], StringComparison.Ordinal) >= 0)
						{
							return true;
						}
					}
				}
				return false;
			}
		}
	}
}
