using System;

namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// If-None-Match header validator.
    /// </summary>
    public class IfNoneMatchValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // A lone "*" is accepted; a null value throws on StartsWith.
            if ("*".Equals(value, StringComparison.Ordinal))
            {
                return true;
            }

            // Only weak tags pass; a strong tag such as "\"abc\"" or a list of tags is rejected.
            if (value.StartsWith("W/\"", StringComparison.Ordinal))
            {
                return IsAllowedChars(value);
            }

            return false;
        }

        /// <summary>
        /// Checks that value only contains valid characters for a If-None-Match header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value only contains valid characters; otherwise, false.</returns>
        private static bool IsAllowedChars(string value)
        {
            char c;
            // Scanning starts after the three-character "W/\"" prefix. Quotes are allowed
            // anywhere, so the closing quote is not checked for position.
            for (var i = 3; i < value.Length; ++i)
            {
                c = value[i];
                if (IsASCIILetter(c) || IsASCIINumber(c) || c == '-' || c == '"')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
