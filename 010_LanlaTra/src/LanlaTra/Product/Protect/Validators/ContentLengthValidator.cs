namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Validates a content length header is only numbers.
    /// </summary>
    public class ContentLengthValidator : HeaderValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // Digits only, with no sign or whitespace; the length is never range-checked.
            return IsNumeric(value);
        }

        /// <summary>
        /// Determine whether value is a int only header.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if only ints were found; otherwise, false.</returns>
        private static bool IsNumeric(string value)
        {
            var index = 0;
            // Stops at the first non-digit.
            while (index < value.Length && IsASCIINumber(value[index]))
            {
                index++;
            }

            // True only when every character was a digit, so an empty value also passes.
            return index >= value.Length;
        }
    }
}
