using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The value will be in this format:
    /// W/"67ab43"
    /// </summary>
    public class IfNoneMatchValidator : HeaderValidator
    {
        /// <summary>
        /// Only "*" or a weak ETag starting with W/" is accepted. Strong ETags without the W/
        /// prefix are rejected.
        /// </summary>
        public override bool IsSafe(string value)
        {
            // Can be "*"
            return "*".Equals(value)
                || (value.StartsWith("W/\"") && IsAllowedChars(value));
        }

        private static bool IsAllowedChars(string value)
        {
            // Scanning starts at index 3 to skip the W/" prefix. After that, only digits, ASCII
            // letters, '-' and '"' are allowed.
            for (int i = 3; i < value.Length; i++)
            {
                char c = value[i];
                if (IsASCIINumber(c)) { continue; }
                if (IsASCIILetter(c)) { continue; }
                switch (c)
                {
                    case '-':
                    case '"':
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
    }
}
