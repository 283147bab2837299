namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Pragma
    /// </summary>
    public class PragmaValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // For example "no-cache" passes. Any '=' or space fails.
            return IsOnlyAllowedChars(value);
        }

        private static bool IsOnlyAllowedChars(string value)
        {
            // hyphens allow for no-cache
            // numbers/letters for the rest
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (!IsASCIILetter(ch) && !IsASCIINumber(ch) && ch != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
