/*
 * Accepts an If-None-Match header only as "*" or as a value starting with W/" followed by ASCII
 * letters, digits, '-' and '"'.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header If-None-Match
    /// </summary>
    public class IfNoneMatchValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // Prefix matching is case-sensitive and ordinal, so a value without the W/ prefix,
            // such as "\"abc\"", fails. W/"abc-1" passes.
            return "*".Equals(value) || (value.StartsWith("W/\"") && IsAllowedChars(value));
        }

        /// <summary>
        /// Scanning starts at index 3 to skip the W/" prefix that was already checked. Commas and
        /// spaces fail, so a list of several tags is rejected.
        /// </summary>
        private static bool IsAllowedChars(string value)
        {
            // chars allowed after W/" are [0-9] [a-zA-Z] [-] ["]
            for (int i = 3; i < value.Length; i++)
            {
                char ch = value[i];
                if (!IsASCIINumber(ch) && !IsASCIILetter(ch) && ch != '-' && ch != '"')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
