/*
 * Thread-safe map, for one table, from column name to the write query that tainted it. Add
 * overwrites an existing entry, and names compare case-sensitively, so "Name" and "name" are
 * distinct columns.
 */
using System.Collections.Concurrent;


namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS
{
    public class TaintedColumnList
    {
        private readonly ConcurrentDictionary<string, QueryInfoItem> _data = new ConcurrentDictionary<string, QueryInfoItem>();

        public void Add(string columnName, QueryInfoItem writeQuery)
        {
            _data[columnName] = writeQuery;
        }

        public bool Contains(string columnName)
        {
            return _data.ContainsKey(columnName);
        }

        public bool TryGetTaintedColumn(string columnName, out QueryInfoItem writeQuery)
        {
             return _data.TryGetValue(columnName, out writeQuery);
        }
    }
}
