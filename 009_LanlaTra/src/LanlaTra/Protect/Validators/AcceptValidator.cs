/*
 * Checks an Accept value as a comma-separated list. It overrides the inherited IsValidAcceptType
 * so that each entry is tested by IsValidAcceptTypeEntry, and a single bad entry rejects the whole
 * value.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    public class AcceptValidator : TypeParsingValidator
    {
        private static readonly char[] acceptsSeps = new[] { ',' };

        public override bool IsSafe(string value)
        {
            return IsValidAcceptType(value);
        }

        internal override bool IsValidAcceptType(string accepts)
        {
            // Null or empty counts as safe. RemoveEmptyEntries skips blank segments, so "a,,b"
            // checks only two entries.
            if (string.IsNullOrEmpty(accepts))
            {
                return true;
            }

            var acceptableTypes = accepts.Split(acceptsSeps, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < acceptableTypes.Length; i++)
            {
                if (!IsValidAcceptTypeEntry(acceptableTypes[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
