/*
 * Shared one-character separator arrays and a split helper that drops empty pieces.
 */
using System;

namespace DalteNo.Utilities
{
    public static class StringSplitUtil
    {
        private static char Comma = ',';
        private static char Period = '.';
        private static char Semicolon = ';';
        private static char EqualsChar = '=';
        private static char Space = ' ';
        private static char LeftParen = '(';
        private static char Backslash = '\\';
        /// <summary>
        /// Shared array instances, so callers avoid allocating a separator array on each split.
        /// </summary>
        public static char[] CommaSeparator = new char[] { Comma };
        public static char[] PeriodSeparator = new char[] { Period };
        public static char[] SemicolonSeparator = new char[] { Semicolon };
        public static char[] EqualsSeparator = new char[] { EqualsChar };
        public static char[] SpaceSeparator = new char[] { Space };
        public static char[] LeftParenSeparator = new char[] { LeftParen };
        public static char[] BackslashSeparator = new char[] { Backslash };

        /// <summary>
        /// Empty pieces are removed: "a,,b," split on CommaSeparator gives ["a","b"]. A null input
        /// throws.
        /// </summary>
        public static string[] Split(string toBeSplit, char[] separator)
        {
            return toBeSplit.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
