namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Connection
    /// </summary>
    public class ConnectionValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // For example "keep-alive" and "Upgrade" pass, but "keep-alive, Upgrade" fails because
            // of the comma and the space.
            return IsOnlyAllowedChars(value);
        }

        private static bool IsOnlyAllowedChars(string value)
        {
            // hyphens allow for keep-alive/upgrade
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
