namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Pragma header validator.
    /// </summary>
    public class PragmaValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            return IsOnlyAllowedChars(value);
        }

        /// <summary>
        /// Checks that value only contains valid characters for a pragma header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value only contains valid characters; otherwise, false.</returns>
        private static bool IsOnlyAllowedChars(string value)
        {
            char currentByte;
            for (var i = 0; i < value.Length; ++i)
            {
                currentByte = value[i];
                // Letters, digits and '-' only, so "no-cache" passes but a value with '=' does
                // not. An empty value passes.
                if (!IsASCIILetter(currentByte) && !IsASCIINumber(currentByte) && currentByte != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
