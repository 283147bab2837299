namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The header "Authorization" must only allow the following characters:
    /// - indexes 65-90 in the ascii table (all uppercase letters)
    /// - indexes 97-122 in the ascii table (all lowercase letters)
    /// - indexes 48-57 in the ascii table (all numbers)
    /// - 61, '=', the equal sign
    /// - 32, ' ', the space character
    /// - 47, '/', the forward slash
    /// </summary>
    public class AuthorizationValidator : HeaderValidator
    {
        /// <summary>
        /// Accepts only ASCII letters, digits, '=', space, '/' and '+'. An empty value passes because no
        /// character fails the check.
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsAllowedCharacters(value);
        }

        private static bool IsAllowedCharacters(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // Letters and digits are tested first. The switch only runs for the remaining
                // characters, and any character other than the four listed rejects the whole
                // value.
                if (!IsASCIILetter(c) && !IsASCIINumber(c))
                {
                    switch (c)
                    {
                        case '=':
                        case ' ':
                        case '/':
                        case '+':
                            break;
                        default:
                            return false;
                    }
                }
            }
            return true;
        }
    }
}
