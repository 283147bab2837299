/*
 * Per-database state: parsed queries cached by SQL text, and, per table name, the columns that
 * write queries filled with cross-site-tagged parameter values.
 */
using System.Collections.Concurrent;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS
{
    public class DBMetaData
    {
        public ConcurrentDictionary<string, QueryInfoItem> QueryCache { get; }
        public ConcurrentDictionary<string, TaintedColumnList> TaintedColumns { get; }

        public DBMetaData()
        {
            QueryCache = new ConcurrentDictionary<string, QueryInfoItem>();
            TaintedColumns = new ConcurrentDictionary<string, TaintedColumnList>();
        }
    }
}
