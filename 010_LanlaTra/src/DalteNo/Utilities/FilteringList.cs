using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    /// <summary>
    /// FilteringList class for checking if string might match a filter
    /// </summary>
    public class FilteringList : IFilteringList
    {
        /// <summary>
        /// Each entry is matched as a plain substring, not a pattern. The sequence is enumerated
        /// again on every call, so a lazy query is re-run each time.
        /// </summary>
        private IEnumerable<string> _filterList;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filterList"></param>
        public FilteringList(IEnumerable<string> filterList)
        {
            this._filterList = filterList;
        }

        /// <summary>
        /// Method to Check if input string contains a match.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="matchCase"></param>
        /// <returns></returns>
        public bool ContainsMatch(string text, bool matchCase=false)
        {
            // Ordinal comparison ignores culture, so the result does not depend on the thread's
            // current culture.
            StringComparison matchType = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (string t in this._filterList)
            {
                // An empty entry matches any text, because IndexOf returns 0 for an empty search
                // string.
                if (text.IndexOf(t, matchType) >= 0)
                {
                    return true; ;
                }
            }

            return false;
        }
    }
}
