using System;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{

    public static class StringUtil
    {

        /// <summary>
        /// Matching is exact and case-sensitive, so only these spellings count; "Yes" or "oN" match
        /// neither list.
        /// </summary>
        private static readonly string[] NoStrings = new string[] { "no", "NO", "false", "FALSE", "False", "off", "OFF" };
        private static readonly string[] YesStrings = new string[] { "yes", "YES", "true", "TRUE", "True", "on", "ON" };

        public static bool IsAlphaNumeric(string value)
        {
            return IsAlphaNumeric(value, 0);
        }

        /// <summary>
        /// Determines whether all the characters in a string, starting at 
        /// a given position, are alphanumeric (A-Z, a-z, 0-9).
        /// Punctuation, spaces, control characters, and international 
        /// letters all return false.
        /// </summary>
        public static bool IsAlphaNumeric(string value, int start)
        {
            if (value == null)
            {
                return false;
            }

            for (int i = start; i < value.Length; i++)
            {
                if (!IsAlphaNumeric(value[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Determines whether a character is a alphanumeric (A-Z, a-z, 0-9).
        /// Punctuation, spaces, control characters, and international letters 
        /// all return false.
        /// </summary>
        public static bool IsAlphaNumeric(char c)
        {
            if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z'))
            {
                return true;
            }

            if ((c >= 'a' && c <= 'z'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Snippet takes a string of any size and will return a string of a given length
        /// if it is provided a string that is too long.  It will perform a best effort removal
        /// of newlines and carriage returns, replacing them with spaces.
        /// </summary>
        public static string Snippet(string inputString, int length)
        {
            // Null and empty both come back as an empty string, never null.
            if (string.IsNullOrEmpty(inputString))
            {
                return "";
            }

            // Line breaks are flattened before the length check, so a short input still comes back
            // on one line.
            inputString = inputString.Replace('\r', ' ');
            inputString = inputString.Replace('\n', ' ');

            if (inputString.Length <= length)
            {
                return inputString;
            }

            var result = new StringBuilder();

            // Retain half of the allowed length to show the beginning 
            // of the attack string
            var keep = length / 2;

            for (var i = 0; i < keep; i++)
            {
                result.Append(inputString[i]);
            }

            result.Append("...");

            // Calculate the part to get the end of the attack string
            var start = inputString.Length - keep;

            for (var i = start; i < inputString.Length; i++)
            {
                result.Append(inputString[i]);
            }

            // Tabs and other whitespace left in the kept halves are turned into spaces too.
            return Regex.Replace(result.ToString(), @"\s", " ");
        }

        public static bool ContainsIgnoreWhitespace(string haystack, string needle)
        {
            // Each candidate start must be a non-whitespace char equal to needle[0]; the rest of
            // the needle is then matched skipping any whitespace in the haystack, so "a b c"
            // contains "abc".
            for (int i = 0; i < haystack.Length; i++)
            {
                char c = haystack[i];
                if (c == ' ' || c == '\r' || c == '\n' || c == '\t' || c != needle[0])
                {
                    continue;
                }

                if (EqualsIgnoreWhitespace(haystack, i + 1, needle))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool EqualsIgnoreWhitespace(string haystack, int haystackIndex, string needle)
        {
            // Starts at 1 because needle[0] was already matched by the caller; a one-char needle
            // matches as soon as its first char is found.
            for (int i = 1; i < needle.Length; i++)
            {
                haystackIndex = FindNonWhiteSpace(haystack, haystackIndex);
                if (haystackIndex == -1)
                {
                    return false;
                }

                if (needle[i] != haystack[haystackIndex])
                {
                    return false;
                }

                haystackIndex++;
            }

            return true;
        }

        /// <summary>
        /// Returns -1 if end of string
        /// </summary>
        private static int FindNonWhiteSpace(string haystack, int haystackIndex)
        {
            int length = haystack.Length;
            while (haystackIndex < length)
            {
                if (!char.IsWhiteSpace(haystack[haystackIndex]))
                {
                    return haystackIndex;
                }

                haystackIndex++;
            }

            return -1;
        }

        public static bool ContainsAnyChar(string value, params char[] exploitCharacters)
        {
            if (value == null || exploitCharacters == null || exploitCharacters.Length == 0)
            {
                return false;
            }

            // Only the empty case can reach here, since null was handled above.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (Array.IndexOf(exploitCharacters, value[i]) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the input equals something that the the confighandler deems to be affirmative
        /// </summary>
        public static bool IsAffirmative(string caseSensitiveStr)
        {
            // Null is not in the list, so it is neither affirmative nor negative.
            return Array.IndexOf(YesStrings, caseSensitiveStr) >= 0;
        }

        public static bool IsNegative(string caseSensitiveStr)
        {
            return Array.IndexOf(NoStrings, caseSensitiveStr) >= 0;
        }

        /// <summary>
        /// The default comparison is culture-sensitive; pass Ordinal for exact matching.
        /// </summary>
        public static bool EndsWithAny(string[] suffixes, string s, StringComparison comparison = StringComparison.CurrentCulture)
        {
            for (int i = 0; i < suffixes.Length; i++)
            {
                if (s.EndsWith(suffixes[i], comparison))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool StartsWithAny(string[] prefixes, string s, StringComparison comparison = StringComparison.CurrentCulture)
        {
            for (int i = 0; i < prefixes.Length; i++)
            {
                if (s.StartsWith(prefixes[i], comparison))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ContainsAnyOf(string haystack, string[] needles, StringComparison comparison = StringComparison.CurrentCulture)
        {
            for (var i = 0; i < needles.Length; i++)
            {
                if (haystack.IndexOf(needles[i], comparison) != -1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
