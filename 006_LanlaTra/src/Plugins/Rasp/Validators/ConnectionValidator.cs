namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The header "Connection" must only allow the following characters:
    /// - indexes 65-90 in the ascii table (all uppercase letters)
    /// - indexes 97-122 in the ascii table (all lowercase letters)
    /// - indexes 48-57 in the ascii table (all numbers)
    /// - 45, '-', the hyphen sign
    /// </summary>
    public class ConnectionValidator : HeaderValidator
    {
        /// <summary>
        /// Accepts only ASCII letters, digits and '-', for example "keep-alive". An empty value
        /// passes.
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
