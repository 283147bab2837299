namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Authorization
    /// </summary>
    public class AuthorizationValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsAllowedCharacters(value);
        }

        /// <summary>
        /// Only ASCII letters, digits, '=', space, '/' and '+' are allowed, so a Basic token passes.
        /// An empty value passes.
        /// </summary>
        private static bool IsAllowedCharacters(string value)
        {
            // HTTP Auth Headers with Numbers/Letters/=/blank/forward slash/+

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                // Any other character, including tab or non-ASCII, rejects the whole header.
                if (
                       !IsASCIILetter(ch)
                    && !IsASCIINumber(ch)
                    && ch != '='
                    && ch != ' '
                    && ch != '/'
                    && ch != '+')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
