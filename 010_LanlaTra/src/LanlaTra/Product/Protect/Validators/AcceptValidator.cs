using System;

namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Validates the presence of unsafe characters in the Accept header.
    /// </summary>
    public class AcceptValidator : TypeParsingValidator
    {
        /// <summary>
        /// Cached once so each call to Split does not allocate a new separator array.
        /// </summary>
        private static readonly char[] COMMA = new char[] { ',' };

        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            return IsValidAcceptHeader(value);
        }

        /// <summary>
        /// Used internally to determine if the Accept header is valid.
        /// </summary>
        /// <param name="value">The contents of the header.</param>
        /// <returns>True if the header is valid.</returns>
        internal override bool IsValidAcceptHeader(string value)
        {
            // An absent or empty header is treated as safe rather than rejected.
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            string[] acceptValues = value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < acceptValues.Length; ++i)
            {
                // One bad entry fails the whole header.
                if (!IsValidAcceptTypeEntry(acceptValues[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
