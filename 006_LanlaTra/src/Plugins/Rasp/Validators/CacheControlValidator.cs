using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// Cache-Control is a very special field. It can be a value of rules based on tokens,
    /// and it can also contain 1 key/value pair.
    /// 
    /// Comparison:
    /// - Rules can be compared directly 1 on 1.
    /// - For tokens, we can separate them into an array. Each piece in the array,
    ///   we can compare 1 on 1.
    /// - For the key value pair(s), we can split on the '=' symbol. Then, we compare
    ///   the token in the value side to see if it is the correct type. We also check
    ///   if it is a known public token.
    /// 
    /// All rules from:
    /// https://developer.mozilla.org/en-US/docs/Web/HTTP/Headers/Cache-Control
    /// </summary>
    public class CacheControlValidator : HeaderValidator
    {
        /// <summary>
        /// This array is cached so that Split does not allocate a new separator array on every
        /// call.
        /// </summary>
        private static readonly char[] COMMA = new char[] { ',' };

        /// <summary>
        /// Each entry keeps its trailing '=' so that StartsWith matches the whole key. "max-age="
        /// matches "max-age=100" but not "max-ageX".
        /// </summary>
        private static readonly string[] AgeRules = new string[]
        {
            "max-age=",
            "s-max-age=",
            "min-fresh=",
            "max-stale="
        };

        /// <summary>
        /// Directives in this list must match the trimmed entry exactly and case-sensitively, so
        /// "No-Cache" is rejected.
        /// </summary>
        private static readonly string[] Rules = new string[]
        {
            "private",
            "public",
            "no-transform",
            "no-cache",
            "no-store",
            "only-if-cached"
        };

        public override bool IsSafe(string value)
        {
            return IsKnownCacheControls(value);
        }

        /// <summary>
        /// An empty value, or one made only of commas, gives no entries and returns true.
        /// </summary>
        private static bool IsKnownCacheControls(string value)
        {
            //e.g. Cache-Control: no-cache, max-age=100, cache, cache="girl", private="smile", nosniff
            string[] entries = value.Split(
                COMMA, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                string token = entries[i];
                // The entry is trimmed so that a space after a comma, as in "no-cache, private",
                // still matches.
                if (!IsValidCacheControlEntry(token.Trim()))
                {
                    // e.g. evilFunction();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A cache control entry represents a single piece of the cache
        /// control value, split on the comma. A cache control entry
        /// may have more than 1 item, if they are separated by the =
        /// symbol.
        /// </summary>
        /// <param name="token">	The entry from the cache control header</param>
        /// <returns>	If the token is valid, this will return true</returns>
        private static bool IsValidCacheControlEntry(string token)
        {
            if (Array.IndexOf(Rules, token) >= 0)
            {
                return true;
            }
            // An age directive is valid only if everything after the first '=' parses as an int.
            // "max-age=100" passes, while "max-age=" and "max-age=abc" fail.
            if (Array.FindIndex(AgeRules, r => token.StartsWith(r)) >= 0)
            {
                try
                {
                    int a;
                    if (int.TryParse(token.Substring(token.IndexOf('=') + 1), out a))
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
