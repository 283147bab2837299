using System;

namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Cache-control header validator.
    /// </summary>
    public class CacheControlValidator : HeaderValidator
    {
        private static readonly char[] COMMA = new char[] { ',' };

        /// <summary>
        /// Each prefix includes '=', and everything after the first '=' must parse as an int.
        /// </summary>
        private static readonly string[] AgeRules =
        {
            "max-age=",
            "s-max-age=",
            "min-fresh=",
            "max-stale="
        };

        /// <summary>
        /// Matched by exact, case-sensitive equality against a trimmed entry, so "No-Cache" or
        /// "no-cache=x" fails.
        /// </summary>
        private static readonly string[] Rules =
        {
            "private",
            "public",
            "no-transform",
            "no-cache",
            "no-store",
            "only-if-cached"
        };

        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            return IsKnownCacheControls(value);
        }

        /// <summary>
        ///  Determine whether or not the value contains known cache-control values.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value is known cache-control value.</returns>
        private static bool IsKnownCacheControls(string value)
        {
            // Empty entries are dropped, so an empty or comma-only value passes; a null value
            // throws.
            string[] cacheControlValues = value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < cacheControlValues.Length; ++i)
            {
                // Trimming allows spaces after commas, as in "no-cache, max-age=60".
                if (!IsValidCacheControlEntry(cacheControlValues[i].Trim()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether [is valid cache control entry] [the specified token].
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>True if the token is a valid value; otherwise, false.</returns>
        private static bool IsValidCacheControlEntry(string token)
        {
            // Bare directives are checked before the age prefixes.
            if (Array.IndexOf(Rules, token) >= 0)
            {
                return true;
            }

            // token.StartsWith uses the current culture, not ordinal comparison.
            if (Array.FindIndex(AgeRules, token.StartsWith) >= 0)
            {
                // Check for valid int at end of this entry
                try
                {
                    // Every age prefix contains '=', so IndexOf never returns -1 here.
                    // int.TryParse accepts a sign and surrounding whitespace, so "max-age=-5"
                    // passes, while "max-age=" or a value above int.MaxValue fails.
                    if (int.TryParse(token.Substring(token.IndexOf('=') + 1), out _))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }

            return false;
        }
    }
}
