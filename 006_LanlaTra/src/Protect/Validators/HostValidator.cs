namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Host
    /// </summary>
    public class HostValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // The check only constrains characters. "host:8080" and "a.b-c" pass, while '_' or
            // IPv6 brackets fail.
            return IsOnlyAllowedChars(value);
        }

        private static bool IsOnlyAllowedChars(string value)
        {
            // hyphens and colons allow for ports and servers
            // periods allow for kubernetes services
            // numbers/letters for the rest
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (!IsASCIILetter(ch) && !IsASCIINumber(ch) && ch != '.' && ch != ':' && ch != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
