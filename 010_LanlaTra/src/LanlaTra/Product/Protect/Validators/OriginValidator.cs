using System;

namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Origin header validator.
    /// </summary>
    public class OriginValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // https://en.wikipedia.org/wiki/Cross-origin_resource_sharing
            if (value.StartsWith("http://"))
            {
                return IsOnlyAllowedChars(value.Substring(7));
            }
            if (value.StartsWith("https://"))
            {
                return IsOnlyAllowedChars(value.Substring(8));
            }

            // Any other scheme, including the literal "null", is rejected. The prefix match is
            // culture-sensitive.
            return false;
        }

        /// <summary>
        /// Check to see if value contains only valid characters for a origin header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value contains ony valid characters for a origin header; otherwise, false.</returns>
        private static bool IsOnlyAllowedChars(string value)
        {
            char currentByte;
            for (var i = 0; i < value.Length; ++i)
            {
                currentByte = value[i];

                // Host, port and dots only, so userinfo, paths and IPv6 brackets fail.
                if (IsASCIILetter(currentByte) ||
                    IsASCIINumber(currentByte) ||
                    currentByte == '.' ||
                    currentByte == ':' ||
                    currentByte == '-')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
