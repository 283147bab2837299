namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Host header validator.
    /// </summary>
    public class HostValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // Letters, digits, '-', ':' and '.' only; a bracketed IPv6 host fails on '[', and an
            // empty value passes.
            return IsOnlyAllowedChars(value);
        }

        /// <summary>
        /// Check to see if value contains only valid characters for a host header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value contains ony valid characters for a host header; otherwise, false.</returns>
        private static bool IsOnlyAllowedChars(string value)
        {
            char currentByte;
            for (var i = 0; i < value.Length; i++)
            {
                currentByte = value[i];
                if (IsASCIILetter(currentByte) ||
                    IsASCIINumber(currentByte) ||
                    currentByte == '-' ||
                    currentByte == ':' ||
                    currentByte == '.')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
