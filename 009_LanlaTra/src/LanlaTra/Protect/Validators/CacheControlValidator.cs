/*
 * Accepts a Cache-Control value only if every comma-separated directive, after trimming, is either
 * one of a fixed set of bare tokens or a numeric-directive prefix followed by text that
 * int.TryParse accepts. The first failing directive rejects the whole value.
 */
using System;

namespace LanlaTra.Protect.Validators
{
    public class CacheControlValidator : HeaderValidator
    {
        private static readonly char[] sep = new[] { ',' };
        private static readonly string[] numericTokens = new[] { "max-age=", "s-maxage=", "min-fresh=", "max-stale=" };
        private static readonly String[] validCacheControlTokens =
        {
            "private", "public", "no-transform", "no-cache", "no-store", "only-if-cached"
        };

        /// <summary>
        /// https://www.w3.org/Protocols/rfc2616/rfc2616-sec14.html#sec14.9
        /// e.g. no-cache, max-age=86400, s-maxage=86400
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public override bool IsSafe(string value)
        {
            return IsValidCacheControl(value);
        }

        private static bool IsValidCacheControl(string cacheControls)
        {
            // The value must not be null. Empty segments, such as one after a trailing comma, are
            // dropped before checking.
            string[] cacheControlDirectives = cacheControls.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < cacheControlDirectives.Length; i++)
            {
                if (!IsValidCacheControlToken(cacheControlDirectives[i].Trim()))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsValidCacheControlToken(string cacheControl)
        {
            // This is an exact, case-sensitive match, so "no-cache" passes but "No-Cache" does
            // not.
            if (Array.IndexOf(validCacheControlTokens, cacheControl) >= 0)
            {
                return true;
            }

            // Prefix match: "max-age=86400" matches "max-age=", and the text after the first '='
            // is "86400".
            int tokenIndex = Array.FindIndex(numericTokens, (x) => cacheControl.StartsWith(x));
            if (tokenIndex >= 0)
            {
                try
                {
                    // TryParse allows a sign and surrounding spaces, so "max-age=-1" passes, while
                    // "max-age=99999999999" overflows int and is rejected.
                    if (int.TryParse(cacheControl.Substring((cacheControl.IndexOf('=')) + 1), out int _))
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
