namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Connection header validator.
    /// </summary>
    public class ConnectionValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // Letters, digits and '-' only, so a list such as "keep-alive, Upgrade" fails on the
            // comma and space.
            return IsOnlyAllowedChars(value);
        }

        /// <summary>
        /// Check to see if value contains only valid characters for a connection header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value contains ony valid characters for a connection header; otherwise, false.</returns>
        private static bool IsOnlyAllowedChars(string value)
        {
            char currentByte;
            for (int i = 0; i < value.Length; ++i)
            {
                currentByte = value[i];
                // An empty value passes; a null value throws.
                if (IsASCIILetter(currentByte) || IsASCIINumber(currentByte) || currentByte == '-')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
