using System.Collections.Concurrent;

namespace EvraRel.Assess.DataFlow.PersistentXSS
{
    /// <summary>
    /// Encapsulate shared DB metadata such as a cache of parsed DB queries and a concurrent collection
    /// of database columns known to contain tainted data.
    /// </summary>
    public class DBMetaData
    {
        /// <summary>
        /// Neither dictionary is ever replaced after construction, so callers may cache the
        /// references. Entries can still change from any thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, QueryInfoItem> queryCache;
        /// <summary>
        /// Maps a key to the tainted columns for that key.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaintedColumnList> taintedColumns;

        public ConcurrentDictionary<string, QueryInfoItem> QueryCache => queryCache;
        public ConcurrentDictionary<string, TaintedColumnList> TaintedColumns => taintedColumns;

        public DBMetaData()
        {
            this.queryCache = new ConcurrentDictionary<string, QueryInfoItem>();
            this.taintedColumns = new ConcurrentDictionary<string, TaintedColumnList>();
        }
    }
}
