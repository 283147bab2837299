using System.Collections.Concurrent;
using System.Linq;

namespace EvraRel.DataFlow.PersistentXSS
{
    /// <summary>
    /// Thread-safe map from column name to the query that wrote it; adding a name again replaces
    /// the earlier query.
    /// </summary>
    public class TaintedColumnList
    {
        private ConcurrentDictionary<string, QueryInfoItem> columns = new ConcurrentDictionary<string, QueryInfoItem>();

        public void Add(string columnName, QueryInfoItem writeQuery)
        {
            this.columns[columnName] = writeQuery;
        }

        public bool Contains(string columName)
        {
            return this.columns.ContainsKey(columName);
        }

        public bool TryGetTaintedColumn(string columnName, out QueryInfoItem writeQuery)
        {
            return this.columns.TryGetValue(columnName, out writeQuery);
        }
    }

    /// <summary>
    /// Holds the query cache and tainted column lists in concurrent dictionaries so several threads
    /// may read and update them at once.
    /// </summary>
    public class DBMetaData
    {
        /// <summary>
        /// Stores the list of mappings between columns and tables from the select from sql queries 
        /// While this was implemented to meet the needs the persistent xss actions, it might be 
        /// usefull to borad this a request state object for new sensor functionaility 
        /// the Hash is the string of all the sql strings in a request. This list will need to hashed
        /// and sorted forst in order to use it as a key
        /// </summary>
        public ConcurrentDictionary<string, QueryInfoItem> QueryCache { get; private set; }

        /// <summary>
        /// Stores the list of tainted columns - just the unsafe tables, may want to add the safe columns for completeness 
        /// </summary>
        public ConcurrentDictionary<string, TaintedColumnList> TaintedColumns { get; private set; }

        public DBMetaData()
        {
            this.QueryCache = new ConcurrentDictionary<string, QueryInfoItem>();
            this.TaintedColumns = new ConcurrentDictionary<string, TaintedColumnList>();
        }
    }
}
