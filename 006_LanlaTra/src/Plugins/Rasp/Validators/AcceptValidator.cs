/*
 * Checks Accept headers by splitting on commas and requiring every entry to pass the inherited
 * per-entry check.
 */
using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
	public class AcceptValidator : TypeParsingValidator
	{
		private static readonly char[] COMMA = { ',' };

		public override bool IsSafe(string value)
		{
			return IsValidAcceptHeader(value);
		}

		internal override bool IsValidAcceptHeader(string value)
		{
			// An empty or null Accept header is valid
			if (string.IsNullOrEmpty(value)) { return true; }

			// Empty pieces are dropped, so "text/html,," checks one entry and a value of only
			// commas passes.
			string[] entries = value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);

			for (int i = 0; i < entries.Length; i++)
			{
				if (!IsValidAcceptTypeEntry(entries[i]))
				{
					return false;
				}
			}

			return true;
		}
	}
}
