namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The header "Host" must only allow the following characters:
    /// - indexes 65-90 in the ascii table (all uppercase letters)
    /// - indexes 97-122 in the ascii table (all lowercase letters)
    /// - indexes 48-57 in the ascii table (all numbers)
    /// - 46, '.', the dot
    /// - 58, ':', the colon
    /// - 45, '-', the hyphen sign
    /// </summary>
    public class HostValidator : HeaderValidator
    {
        /// <summary>
        /// Accepts letters, digits, '.', ':' and '-'. "example.com:8080" passes. Brackets are not
        /// allowed, so a bracketed IPv6 host such as "[::1]" fails.
        /// </summary>
        public override bool IsSafe(string value)
        {
            return IsOnlyAllowedChars(value);
        }

        private static bool IsOnlyAllowedChars(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (!IsASCIILetter(c) && !IsASCIINumber(c))
                {
                    switch (c)
                    {
                        case '.':
                        case ':':
                        case '-':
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
