/*
 * Accepts a Cache-Control header only when every comma-separated directive is a known bare
 * directive or a known age directive followed by an integer. Matching is case-sensitive, and an
 * empty header has no entries and passes.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header CacheControl
    /// </summary>
    public class CacheControlValidator : HeaderValidator
    {
        /// <summary>
        /// Directives accepted on their own, with no value; an exact, case-sensitive match is
        /// required.
        /// </summary>
        private static readonly string[] Rules = new string[] { "private", "public", "no-transform", "no-cache", "no-store", "only-if-cached" };
        /// <summary>
        /// Prefixes include the trailing '=', so "max-age" without a value is not accepted by
        /// either list.
        /// </summary>
        private static readonly string[] AgeRules = new string[] { "max-age=", "s-max-age=", "min-fresh=", "max-stale=" };
        private static readonly char[] COMMA = new[] { ',' };

        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsKnownCacheControls(value);
        }

        private static bool IsKnownCacheControls(string value)
        {
            string[] valueParts = value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < valueParts.Length; i++)
            {
                // Entries are trimmed first, so "no-cache, max-age=0" splits into "no-cache" and
                // "max-age=0", and both pass.
                if (!IsValidCacheControlEntry(valueParts[i].Trim()))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsValidCacheControlEntry(string token)
        {
            // known plugins send the rules without a value
            if (Array.IndexOf(Rules, token) >= 0)
            {
                return true;
            }

            // known plugins send these rules with a time
            if (Array.FindIndex(AgeRules, r => token.StartsWith(r)) >= 0)
            {
                try
                {
                    // Everything after the first '=' must parse as an int. For example
                    // "max-age=60" passes, while "max-age=60s" and "max-age=" fail.
                    if (int.TryParse(token.Substring(token.IndexOf('=') + 1), out _))
                    {
                        return true;
                    }
                }
                catch (Exception) { }
            }
            return false;
        }
    }
}
