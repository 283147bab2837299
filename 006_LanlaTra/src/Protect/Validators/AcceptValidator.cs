/*
 * Validates an Accept header as a comma-separated list of media-range entries. Each entry is
 * checked with the base class's type and q-value rules. A null or empty header passes.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Accept
    /// </summary>
    public class AcceptValidator : TypeParsingValidator
    {
        // See RFC-9110 (https://ietf.org/rfc/rfc9110)

        private static readonly char[] COMMA = new[] { ',' };

        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsValidAcceptHeader(value);
        }

        /// <summary>
        /// Overrides the base parsing so null or empty input returns true before Split is reached.
        /// </summary>
        internal override bool IsValidAcceptHeader(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }


            foreach (string type in value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!IsValidAcceptTypeEntry(type))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
