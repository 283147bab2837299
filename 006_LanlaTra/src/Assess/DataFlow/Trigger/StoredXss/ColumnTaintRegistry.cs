using DalteNo.Wrappers;
using System.Collections.Concurrent;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Registry that tracks DatabaseKey-Column pairs that have been tainted. 
    /// </summary>
    public class ColumnTaintRegistry : IColumnTaintRegistry
    {
        private readonly IClockWrap _clockWrap;
        private readonly ConcurrentDictionary<TaintedColumnKey, TaintedColumnResult> _taintedColumns = new();

        public ColumnTaintRegistry(IClockWrap clockWrap)
        {
            _clockWrap = clockWrap;
        }

        /// <inheritdoc />
        public void AddTaintedColumn(object taintedDatabaseKey, string taintedColumn, string taintedTableSchema, string taintedTableName, string sourceSqlText, string sourceRequestUrl)
        {
            // The database key is part of the key, so the same schema, table and column in another
            // database is tracked separately.
            TaintedColumnKey key = new TaintedColumnKey(taintedDatabaseKey, taintedColumn, taintedTableSchema, taintedTableName);

            // Only set the column key initially. The act of storing and not sending is currently considered okay.
            // StoredXSS, unlike UntrustedDeserialization, isn't an instant attack - it takes time to progress.
            if (!_taintedColumns.ContainsKey(key))
            {
                // TryAdd never overwrites, so the first recorded SQL, URL and time for a column
                // are kept and later writes to it are ignored.
                _taintedColumns.TryAdd(key, new IsTaintedColumnResult(sourceSqlText, sourceRequestUrl, _clockWrap.Now()));
            }
        }

        /// <inheritdoc />
        public TaintedColumnResult GetTaintedColumn(object taintedDatabaseKey, string taintedColumn, string taintedTableSchema, string taintedTableName)
        {
            TaintedColumnKey key = new TaintedColumnKey(taintedDatabaseKey, taintedColumn, taintedTableSchema, taintedTableName);

            if (!_taintedColumns.TryGetValue(key, out TaintedColumnResult result))
            {
                // Unknown columns return the shared NotTainted instance, never null.
                return TaintedColumnResult.NotTainted;
            }
            
            return result;
        }
        
        private record TaintedColumnKey(object TaintedDatabaseKey, string TaintedColumnName, string TaintedTableSchema, string TaintedTableName);
    }
}
