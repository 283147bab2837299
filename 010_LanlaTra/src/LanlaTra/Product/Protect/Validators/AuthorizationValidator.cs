namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Authorization header validator.
    /// </summary>
    public class AuthorizationValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // A null value throws here, because the loop reads value.Length.
            return IsAllowedCharacters(value);
        }

        /// <summary>
        /// Determines whether the value contains only valid characters for an authorization header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        ///   True if the item is valid; otherwise, false.
        /// </returns>
        private static bool IsAllowedCharacters(string value)
        {
            char currentByte;
            // An empty value passes, because the loop never runs.
            for (var i = 0; i < value.Length; i++)
            {
                currentByte = value[i];
                // Only letters, digits, '=', space, '/' and '+' are allowed, so a Basic token passes;
                // '-', '.' and ':' fail.
                if (IsASCIILetter(currentByte) ||
                    IsASCIINumber(currentByte) ||
                    currentByte == '=' ||
                    currentByte == ' ' ||
                    currentByte == '/' ||
                    currentByte == '+')
                {
                    continue;
                }

                return false;
            }

            return true;
        }
    }
}
