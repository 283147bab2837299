/*
 * Holds the conditions a pattern places on a tracked object and tests an object's tag set against
 * the pattern's required and disallowed tag lists.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using DalteNo.Utilities;
using System;
using DalteNo.TeamServerMessages.ServerStartup;
using System.ComponentModel.Composition;

namespace LanlaTra.Policy.Dataflow
{
	public class ObjectPattern
	{
		public int ParameterIndex { get; set; }
		public bool RequiresTracked { get; set; }
		public bool StartsWithTaint { get; set; }
		public bool RequiresTaintBeforeQs { get; set; }
		public string[] RequiredTags { get; set; } = Array.Empty<string>();
		public string[] DisallowedTags { get; set; } = Array.Empty<string>();
		public Regex UnsafeStart { get; set; }
		public Regex GoodValueRegex { get; set; }

		public bool MatchesAnyDisallowedTags(HashSet<string> tags)
		{
			for (int i = 0; i < DisallowedTags.Length; i++)
			{
				if (tags.Contains(DisallowedTags[i]))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// An empty tag set fails when the requiresTracked argument is true or any tag is required.
		/// Otherwise every required tag must be present, and an empty required list always matches.
		/// </summary>
		public bool MatchesAllRequiredTags(HashSet<string> tags, bool requiresTracked)
		{
			if (tags.Count == 0 && ((requiresTracked) || (RequiredTags.Length > 0) ))
			{
				return false;
			}
			for (int i = 0; i < RequiredTags.Length; i++)
			{
				if (!tags.Contains(RequiredTags[i]))
				{
					return false;
				}
			}
			return true;
		}
	}
}
