/*
 * Accepts a Content-Length header made only of ASCII digits; signs, spaces and decimal points
 * fail, and an empty value passes.
 */
namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Content-Length
    /// </summary>
    public class ContentLengthValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsNumeric(value);
        }

        private static bool IsNumeric(string value)
        {
            // Example: "1024" passes and " 1024" fails, because the value is not trimmed here.
            for (int i = 0; i < value.Length; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
