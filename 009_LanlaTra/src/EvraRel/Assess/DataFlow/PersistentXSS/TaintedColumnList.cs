using System.Collections.Concurrent;

namespace EvraRel.Assess.DataFlow.PersistentXSS
{
    /// <summary>
    /// Thread synchronizied collection that functions as a map from Column Names to Database Writes.
    /// </summary>
    public class TaintedColumnList
    {
        /// <summary>
        /// Re-adding a column overwrites the earlier write query, so only the most recent write is
        /// kept for each column.
        /// </summary>
        private readonly ConcurrentDictionary<string, QueryInfoItem> taintedColumnList = new ConcurrentDictionary<string, QueryInfoItem>();

        /// <summary>
        /// Add a Column Name to Database Write mapping to the list of Tainted Columns.
        /// This method is thread-safe.
        /// </summary>
        public void Add(string columnName, QueryInfoItem writeQuery)
        {
            // The indexer is an upsert, so a duplicate name never throws.
            taintedColumnList[columnName] = writeQuery;
        }

        /// <summary>
        /// Check whether a columnName is contained in the list of known tainted columns.
        /// This method is thread-safe.
        /// </summary>
        public bool Contains(string columnName)
        {
            // Keys use the dictionary's default ordinal comparison, so column names that differ
            // only in case are separate entries.
            return taintedColumnList.ContainsKey(columnName);
        }

        /// <summary>
        /// Attempt to retrieve a columnName from the list of known tainted columns.
        /// This method is thread-safe.
        /// </summary>

        public bool TryGetTaintedColumn(string columnName, out QueryInfoItem writeQuery)
        {
            return taintedColumnList.TryGetValue(columnName, out writeQuery);
        }
    }
}
