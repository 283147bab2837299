using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The value in "origin" is the URL.
    /// </summary>
    public class OriginValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            bool isSafe = false;
            if (value.StartsWith("http://"))
            {
                isSafe = IsOnlyAllowedChars(value.Substring("http://".Length));
            }
            else if (value.StartsWith("https://"))
            {
                // After the scheme, the host and port use the same character set as the Host
                // header. Any path or '/' is rejected.
                isSafe = IsOnlyAllowedChars(value.Substring("https://".Length));
            }
            return isSafe;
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
