using System;
using System.Text;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    public static class StringUtil
    {
        private static readonly string[] YesStrings = new string[] { "yes", "YES", "true", "TRUE", "True", "on", "ON" };

        /// <summary>
        /// Returns true if the input equals something that the the confighandler deems to be affirmative
        /// </summary>
        public static bool IsAffirmative(string caseSensitiveStr)
        {
            // Null is not in the list, so it is neither affirmative nor negative.
            return Array.IndexOf(YesStrings, caseSensitiveStr) >= 0;
        }

        /// <summary>
        /// Gets a snippet of a string if the string is longer than the snippet length.
        /// The returned string is at most of length <paramref name="length"/> + 3, where
        /// the "..." marker takes three characters.
        /// </summary>
        /// <param name="inputString">
        /// string to choose a snippet from
        /// </param>
        /// <param name="length">
        /// The length of the snippet
        /// </param>
        /// <returns>
        /// A string consisting of the first and last characters of <paramref name="inputString"/>,
        /// in this order,
        /// with a "..." characters between them, if the string was long;
        /// or the input string itself otherwise.
        /// </returns>
        public static string Snippet(string inputString, int length)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(inputString))
            {
                return "";
            }

            string workingString = inputString;

            // Replace \r and \n with spaces
            workingString = workingString.Replace('\r', ' ');
            workingString = workingString.Replace('\n', ' ');

            // The length check uses the text after line breaks became spaces, so the short form
            // keeps that replacement too.
            if (workingString.Length <= length)
            {
                return workingString;
            }

            // Output
            var output = new StringBuilder();

            // Each side keeps length / 2 characters, so an odd length loses one: for length 7 and
            // a 20-character input the result is 3 + "..." + 3 = 9 characters.
            int sublength = length / 2;

            int i = 0;
            while (i < sublength)
            {
                output.Append(workingString[i]);
                i++;
            }

            // Add the ... marker
            output.Append("...");

            // add the last <i> chars from the original string
            int j = workingString.Length - sublength;

            while (j < workingString.Length)
            {
                output.Append(workingString[j]);
                j++;
            }

            // Turns any remaining whitespace such as tabs into plain spaces in the shortened form
            // only.
            return Regex.Replace(output.ToString(), @"\s", " ");
        }

        public static bool ContainsAnyChar(string value, params char[] exploitCharacters)
        {
            // Null input or an empty or null character set counts as no match.
            if (value == null || exploitCharacters == null || exploitCharacters.Length == 0)
            {
                return false;
            }

            for (var j = 0; j < value.Length; j++)
            {
                if (Array.IndexOf(exploitCharacters, value[j]) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws if prefixes or s is null; the default comparison is culture-sensitive.
        /// </summary>
        public static bool StartsWithAny(string[] prefixes, string s, StringComparison comparison = StringComparison.CurrentCulture)
        {
            var i = 0;

            for (; i < prefixes.Length; ++i)
            {
                if (s.StartsWith(prefixes[i], comparison))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws if haystack or needles is null; the default comparison is culture-sensitive.
        /// </summary>
        public static bool ContainsAnyOf(string haystack, string[] needles, StringComparison comparison = StringComparison.CurrentCulture)
        {
            int i = 0;

            for (; i < needles.Length; ++i)
            {
                if (haystack.IndexOf(needles[i], comparison) > -1)
                {
                    return true;
                }
            }

            return false;
        }

        public static string Replace(this string source, string oldString, string newString, StringComparison comparison)
        {
            // Throws for an empty oldString, because IndexOf would match at 0 forever otherwise
            // the loop could not advance.
            if (oldString != null && oldString.Length == 0)
            {
                throw new ArgumentException("String cannot be of zero length.", "oldString");
            }

            int index = source.IndexOf(oldString, comparison);
            while (index > -1)
            {
                source = source.Remove(index, oldString.Length);
                source = source.Insert(index, newString);
                // The search resumes after the inserted text, so a newString that contains
                // oldString is not replaced again, e.g. "a" to "aa" in "aa" gives "aaaa".
                index = source.IndexOf(oldString, index + newString.Length, comparison);
            }

            return source;
        }
    }
}
