using System;
using System.Collections.Generic;

namespace DalteNo.Utilities
{
    public class FilteringList : IFilteringList
    {
        private IEnumerable<string> _filterList;

        /// <summary>
        /// Instantiates a <see cref="FilteringList"/>.
        /// </summary>
        /// <param name="filterList">the list of strings to filter on</param>
        public FilteringList(IEnumerable<string> filterList)
        {
            _filterList = filterList;
        }

        /// <summary>
        /// Determines if the filter list contains a substring of the passed in text.
        /// </summary>
        /// <param name="text">Text to check if it contains a substring of any filter item.</param>
        /// <param name="matchCase">Whether or not to match case. Is ordinal otherwise</param>
        /// <returns>True, if filter contained a substring of the text passed in.</returns>
        public bool ContainsMatch(string text, bool matchCase = false)
        {
            // matchCase false, the default, ignores case ordinally, so "ABC" matches the filter
            // item "b".
            StringComparison comparer = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (string filterItem in _filterList)
            {
                // Any filter item found anywhere inside the text is a match; an empty filter item
                // matches every text, and a null text throws.
                if (text.IndexOf(filterItem, comparer) >= 0) return true;
            }

            // An empty filter list never matches.
            return false;
        }
    }
}
