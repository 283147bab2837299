using System;
using System.Collections.Generic;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// データの文字列化、処理を行うユーティリティクラス
    /// </summary>
    public static class StringUtility
    {
        private static readonly string[] s_emptyStringArray = new string[0];

        /// <summary>
        /// Returns the same shared instance each time; it has no elements, so sharing it is
        /// harmless.
        /// </summary>
        public static string[] GetEmptyStringArray()
        {
            return s_emptyStringArray;
        }

        /// <summary>
        /// 引数のオブジェクトが「文字列」の場合にその長さを返す
        /// 「文字列」以外の場合は 0 を返す
        /// </summary>
        public static int GetLength(object o)
        {
            // Anything not listed here, null included, gives 0.
            switch (o)
            {
                case string _:
                    return (o as string).Length;
                case char[] _:
                    return (o as char[]).Length;
                case StringBuilder _:
                    return (o as StringBuilder).Length;
                case Tuple<Int64, int, int> _:
                    // For this tuple the third item is used as the length.
                    return (o as Tuple<Int64, int, int>).Item3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Return the index positions of letters that are not the same between the new and original string
        /// </summary>
        /// <param name="originalString">The original string</param>
        /// <param name="newString">The new string</param>
        /// <param name="startIndex">The range start</param>
        /// <param name="length">The range length</param>
        /// <returns>The set of character indexes that are different</returns>
        public static HashSet<int> FindCharDifferences(string originalString, string newString, int startIndex, int length)
        {
            var differenceCharIndexes = new HashSet<int>();
            // Both strings must hold at least startIndex + length characters, or the indexer
            // throws; indexes are absolute, not relative to startIndex.
            for (int i = startIndex; i < startIndex + length; i++)
            {
                var originalChar = originalString[i];
                var newChar = newString[i];

                if (originalChar == newChar)
                {
                    continue;
                }

                differenceCharIndexes.Add(i);
            }

            return differenceCharIndexes;
        }

        /// <summary>
        /// Find the indexes that match a specified string from a particular position in another string
        /// </summary>
        /// <param name="toBeSearched">The search string</param>
        /// <param name="searchString">The string that is being searched for</param>
        /// <param name="startIndex">The index to start the search</param>
        /// <param name="maxIndex">The index to stop the search</param>
        /// <returns>A list of the indexes of the search string that are found in the parent string</returns>
        public static List<Int32> FindMatches(string toBeSearched, string searchString, int startIndex = 0, int maxIndex = 0)
        {
            // A maxIndex of 0 means "to the end"; an explicit 0 therefore cannot limit the search
            // to index 0.
            if (maxIndex == 0)
            {
                maxIndex = toBeSearched.Length;
            }

            var result = new List<Int32>();
            // Matches do not overlap: the next search starts after the found text, e.g. "aa" in
            // "aaaa" gives 0 and 2.
            for (int nextIndex, searchStartIndex = startIndex;
                 searchStartIndex <= maxIndex && searchString != string.Empty;
                 searchStartIndex = nextIndex + searchString.Length)
            {
                // Matches may start at or before maxIndex and extend beyond it; the ordinal search
                // throws if the start passes the string length.
                nextIndex = toBeSearched.IndexOf(searchString, searchStartIndex, StringComparison.Ordinal);

                if (nextIndex == -1)
                {
                    break;
                }

                result.Add(nextIndex);
            }

            return result;
        }

        /// <summary>
        /// For comparison; compares one string to another string, sliding along the first string,
        /// starting the final character and (conceptially) slipping the extra prefix (describing how
        /// much longer the first string is than the second) along the length of the string, returning
        /// the positions where the strings are not equal.
        /// </summary>
        /// <param name="s0">The first string</param>
        /// <param name="s1">The second string</param>
        /// <param name="lastMatchInParam">out parameter that returns the last index that matches</param>
        /// <returns>List of indices where s0[index] != s1[index - prefixlen]</returns>
        public static List<Int32> FindDifferencesInReverse(string s0, string s1, out int lastMatchInParam)
        {
            var result = new List<Int32>();

            // How much longer s0 is than s1; the strings are aligned at their last characters,
            // e.g. s0 "xabc" and s1 "abc" give 1.
            int prefixI0 = s0.Length - s1.Length;
            int i = s1.Length - 1;

            lastMatchInParam = 0;
            for (int j = s0.Length - 1; j >= 0; j--, i--)
            {
                // i0 equals j, the position in s0; once s1 runs out (i < 0) every remaining s0
                // position counts as a difference.
                int i0 = i + prefixI0;

                if (i < 0 || s0[j] != s1[i])
                {
                    // The out value ends as the lowest s0 index whose character matches, or -1 if
                    // the first character of s0 differs.
                    lastMatchInParam = -1;
                    result.Add(i0);
                }
                else
                {
                    lastMatchInParam = i0;
                }
            }

            // Positions are collected from the end backwards, so they are sorted ascending before
            // returning.
            result.Sort();
            return result;
        }

        /// <summary>
        /// 文字列のコピーを返す
        /// </summary>
        public static string CopyString(string s)
        {
            return string.Copy(s);
        }
    }
}
