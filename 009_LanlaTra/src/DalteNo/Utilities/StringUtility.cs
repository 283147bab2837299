/*
 * Helpers for raw string data: a shared empty array, a length reader for several text holders, and
 * two position finders. FindMatches collects ordinal, non-overlapping start positions of a
 * substring. FindDifferencesInReverse lines up two strings at their ends and reports where they
 * differ, in the first string's positions.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DalteNo.Utilities
{
    public static class StringUtility
    {
        private static readonly string[] s_emptyStringArray = new string[0];

        public static string[] GetEmptyStringArray()
        {
            return s_emptyStringArray;
        }

        /// <summary>
        /// Anything other than a string, char array or StringBuilder counts as length 0, and so
        /// does null, because the pattern and both `as` casts fail on it.
        /// </summary>
        public static int GetLength(object o)
        {
            if (o is string str)
            {
                return str.Length;
            }

            var tokens = o as char[];
            if (tokens != null)
            {
                return tokens.Length;
            }

            var sb = o as StringBuilder;
            if (sb != null)
            {
                return sb.Length;
            }

            return 0;
        }
        /// <summary>
        /// A maxIndex of 0 means the whole string. Each hit moves the search past the match, so
        /// matches never overlap: "aaaa" with "aa" gives [0, 2]. An empty searchString never enters
        /// the loop and yields an empty list.
        /// </summary>
        public static List<int> FindMatches(string toBeSearched, string searchString, int startIndex = 0, int maxIndex = 0)
        {
            var match = 0;
            var index = startIndex;

            if (maxIndex == 0)
            {
                maxIndex = toBeSearched.Length;
            }

            var indexes = new List<int>();

            // maxIndex only limits where a new search may start; IndexOf itself scans to the end
            // of the string.
            while (match != -1 && index <= maxIndex && searchString != string.Empty)
            {
                match = toBeSearched.IndexOf(searchString, index, StringComparison.Ordinal);
                if (match != -1)
                {
                    indexes.Add(match);
                    index = match + searchString.Length;
                }
            }

            return indexes;
        }

        /// <summary>
        /// Positions are in s0's coordinates, because j + offset always equals i. Example: s0
        /// "xabc", s1 "abd" gives offset 1, a mismatch at 3, matches at 2 and 1, and the uncovered
        /// prefix at 0, so the result is [0, 3] and lastMatchInParam ends as 1. lastMatchInParam
        /// keeps s1.Length - 1 when nothing matches.
        /// </summary>
        public static List<int> FindDifferencesInReverse(string s0, string s1, out int lastMatchInParam)
        {
            List<int> diffs = new List<int>();
            int offset = s0.Length - s1.Length;
            int j = s1.Length - 1;
            lastMatchInParam = j;
            for (int i = s0.Length - 1; i >= 0; i--)
            {
                int position = j + offset;
                if (j < 0) // s0 is longer than s1, so the remaining characters form a prefix
                {
                    diffs.Add(position);
                }
                else
                {
                    // If they match, store the last match - this is only 
                    // valid in the case where every character after this match 
                    // is a match
                    if (s0[i] != s1[j])
                    {
                        diffs.Add(position);
                    }
                    else
                    {
                        lastMatchInParam = position;
                    }
                }

                j--;
            }

            // Positions are gathered from the end backwards, so sorting turns them into ascending
            // order.
            diffs.Sort();

            return diffs;
        }
    }
}
