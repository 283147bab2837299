using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Origin
    /// </summary>
    public class OriginValidator : HeaderValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            bool isOnlyAllowedChars = false;

            if (value.StartsWith("http://"))
            {
                isOnlyAllowedChars = IsOnlyAllowedChars(value.Substring(7));
            }
            else if (value.StartsWith("https://"))
            {
                isOnlyAllowedChars = IsOnlyAllowedChars(value.Substring(8));
            }

            return isOnlyAllowedChars;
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
