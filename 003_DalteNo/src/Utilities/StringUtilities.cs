/*
 * Holds string helpers used across the program. StringUtil does ASCII alphanumeric checks,
 * shortens text for display, runs whitespace-insensitive and multi-value searches, and tests
 * yes/no words. StringUtility returns lengths of string-like objects and finds match positions and
 * character differences between two strings. None of the methods keep state beyond their read-only
 * constant arrays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    public static class StringUtil
    {
        /// <summary>
        /// Matching is exact, so only these spellings count: "No" or "Off" are in neither list.
        /// </summary>
        private static readonly string[] NEGATIVE_VALUES = new [] {"no", "NO", "false", "FALSE", "False", "off", "OFF"};
        private static readonly string[] AFFIRMATIVE_VALUES = new [] {"yes", "YES", "true", "TRUE", "True", "on", "ON"};

        public static bool IsAlphaNumeric(string value)
        {
            return IsAlphaNumeric(value, 0);
        }

        /// <summary>
        /// Only ASCII letters and digits pass. An empty string, or a start at or past the end,
        /// returns true; a negative start throws.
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

        public static bool IsAlphaNumeric(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        /// <summary>
        /// Flattens CR and LF to spaces. Longer text keeps length/2 characters from each end around
        /// "...": "abcdefghij" with length 4 gives "ab...ij". The result is length + 3 characters
        /// for even lengths and length + 2 for odd ones.
        /// </summary>
        public static string Snippet(string inputString, int length)
        {
            if (string.IsNullOrEmpty(inputString))
            {
                return "";
            }

            var flatInput = inputString;
            flatInput = flatInput.Replace('\r', ' ');
            flatInput = flatInput.Replace('\n', ' ');

            if (flatInput.Length <= length)
            {
                return flatInput;
            }

            var sb = new StringBuilder();

            int halfLength = length / 2;

            for (var i = 0; i < halfLength; i++)
            {
                sb.Append(flatInput[i]);
            }

            sb.Append("...");

            for (var i = flatInput.Length - halfLength; i < flatInput.Length; i++)
            {
                sb.Append(flatInput[i]);
            }

            // Turns remaining whitespace such as tabs into spaces.
            return (Regex.Replace(sb.ToString(), @"\s", " "));
        }

        /// <summary>
        /// A match may start at any character other than space, CR, LF or tab that equals
        /// needle[0]; isMatch then checks the rest while skipping whitespace in the haystack, so
        /// "sel ect" contains "select". The needle must be non-empty.
        /// </summary>
        public static bool ContainsIgnoreWhitespace(string haystack, string needle)
        {
            int haystackLength = haystack.Length;
            for (int i = 0; i < haystackLength; i++)
            {
                char c = haystack[i];
                if (c != ' ' && c != '\r' && c != '\n' && c != '\t')
                {
                    if (c == needle[0])
                    {
                        if (isMatch(haystack, i + 1, needle))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Needle characters from index 1 are compared with the next non-whitespace haystack
        /// character; a whitespace character in the needle therefore never matches.
        /// </summary>
        private static bool isMatch(string haystack, int startIndex, string needle)
        {
            int needleLength = needle.Length;
            int haystackIndex = startIndex;
            for (int i = 1; i < needleLength; i++)
            {
                haystackIndex = getNextNonWhitespaceChar(haystack, haystackIndex);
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
        /// Returns false for an empty value or an empty character set instead of throwing.
        /// </summary>
        public static bool ContainsAnyChar(string value, params char[] exploitCharacters)
        {
            if (string.IsNullOrEmpty(value) || exploitCharacters == null || exploitCharacters.Length == 0)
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
        /// Uses char.IsWhiteSpace, a wider set than the four characters checked in
        /// ContainsIgnoreWhitespace; -1 means the end of the haystack was reached.
        /// </summary>
        private static int getNextNonWhitespaceChar(string haystack, int i)
        {
            int haystackLength = haystack.Length;
            while (i < haystackLength)
            {
                if (!char.IsWhiteSpace(haystack[i]))
                {
                    return i;
                }
                i++;
            }
            return -1;
        }

        public static bool IsAffirmative(string caseSensitiveStr)
        {
            return Array.IndexOf(AFFIRMATIVE_VALUES, caseSensitiveStr) >= 0;
        }

        public static bool IsNegative(string caseSensitiveStr)
        {
            return Array.IndexOf(NEGATIVE_VALUES, caseSensitiveStr) >= 0;
        }

        /// <summary>
        /// Stops at the first suffix that matches; the default comparison is culture-sensitive and
        /// case-sensitive.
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

        /// <summary>
        /// True if any needle occurs; an empty needle array gives false.
        /// </summary>
        public static bool ContainsAnyOf(string haystack, string[] needles, StringComparison comparison = StringComparison.CurrentCulture)
        {
            for (int i = 0; i < needles.Length; i++)
            {
                if (haystack.IndexOf(needles[i], comparison) != -1)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class StringUtility
    {
        private static string[] _emptyStringArray = new string[0];

        /// <summary>
        /// Returns the same shared zero-length array on every call.
        /// </summary>
        public static string[] GetEmptyStringArray()
        {
            return _emptyStringArray;
        }

        /// <summary>
        /// Handles string, char[] and StringBuilder; null or any other type gives 0.
        /// </summary>
        public static int GetLength(object o)
        {
            string str = o as string;
            if (str != null)
            {
                return str.Length;
            }
            char[] cArray = o as char[];
            if (cArray != null)
            {
                return cArray.Length;
            }
            StringBuilder builder = o as StringBuilder;
            if (builder != null)
            {
                return builder.Length;
            }
            return 0;
        }

        /// <summary>
        /// Finds non-overlapping matches, since the search resumes after each hit: "aaaa" with "aa"
        /// gives [0, 2]. An empty search string gives an empty list. IndexOf(string, int) compares
        /// using the current culture.
        /// </summary>
        public static List<int> FindMatches(string toBeSearched, string searchString)
        {
            var start = 0;
            var startNext = 0;
            var matches = new List<int>();
            while (start != -1 && searchString != string.Empty)
            {
                start = toBeSearched.IndexOf(searchString, startNext);
                if (start != -1)
                {
                    matches.Add(start);
                    startNext = start + searchString.Length;
                }
            }
            return matches;
        }

        /// <summary>
        /// Aligns both strings at their right ends and returns the s0 indices where they differ. s0
        /// positions to the left of s1's start always count as different. lastMatchInParam ends as
        /// the leftmost matching s0 index. Example: s0 "abcXe", s1 "cYe" gives [0, 1, 3] with
        /// lastMatchInParam 2.
        /// </summary>
        public static List<int> FindDifferencesInReverse(string s0, string s1, out int lastMatchInParam)
        {
            // Use the reverse of the string to make the matches easier to find
            var matchDifferentIndicies = new List<int>();
            var diff = s0.Length - s1.Length;
            var strIdx = s1.Length - 1;
            // If nothing matches, this starting value of s1.Length - 1 is what the caller gets
            // back.
            lastMatchInParam = strIdx;

            for (var iVal = s0.Length - 1; iVal >= 0; iVal--)
            {
                // strIdx + diff always equals iVal, the current index in s0.
                var iValidx = strIdx + diff;
                if (strIdx < 0)
                {
                    // Passed the end of s1
                    matchDifferentIndicies.Add(iValidx);
                    strIdx--;
                    continue;
                }
                var c0 = s0[iVal];
                var c1 = s1[strIdx];
                if (c0 != c1)
                {
                    matchDifferentIndicies.Add(iValidx);
                }
                else
                {
                    lastMatchInParam = iValidx;
                }
                strIdx--;
            }

            // Indices were collected from right to left, so sorting returns them in ascending
            // order.
            matchDifferentIndicies.Sort();
            return matchDifferentIndicies;
        }
    }
}
