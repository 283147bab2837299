/*
 * Keeps side data for data reader objects: the command execution context that produced each
 * reader, and the column names read from it by index. Both tables key on reader identity and hold
 * readers weakly, so entries disappear once a reader is collected. Lookup and IsTracked methods
 * only query and never add entries.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public class DataReaderContextRepository
    {
        /// <summary>
        /// A thread-safe <see cref="ConditionalWeakTable{TKey,TValue}"/> that maps
        /// a command executor's <see cref="System.Data.IDataReader"/> instance to a <see cref="CommandExecutionContext"/>
        /// instance.
        /// </summary>
        private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap = new();

        /// <summary>
        /// A thread-safe <see cref="ConditionalWeakTable{TKey,TValue}"/> that maps
        /// a command executor's <see cref="System.Data.IDataReader"/> instance to a mapping (columnIndex -> columnName).
        /// </summary>
        private readonly ConditionalWeakTable<object, Dictionary<int, string>> _dataReaderToColumnsMap = new();

        public void TrackReader(object dataReader, CommandExecutionContext context)
        {
            // ConditionalWeakTable.Add throws if this reader is already tracked, so each reader
            // can be registered only once.
            _dataReaderToContextMap.Add(dataReader, context);
        }

        public bool TryGetReaderContext(object dataReader, out CommandExecutionContext? context)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out context);
        }

        public void TrackReaderColumn(object dataReader, string columnName, int columnIndex)
        {
            // Creates an empty map atomically on a reader's first column, so concurrent first
            // calls share one dictionary.
            Dictionary<int, string> indexToColumnMap = _dataReaderToColumnsMap.GetOrCreateValue(dataReader);

            // The table's thread safety does not cover the Dictionary inside it, so writes lock on
            // the map itself.
            lock (indexToColumnMap)
            {
                // The first name recorded for an index wins; a later call for the same index is
                // ignored.
                if (!indexToColumnMap.ContainsKey(columnIndex))
                {
                    indexToColumnMap.Add(columnIndex, columnName);
                }
            }
        }

        public bool TryGetReaderColumnByIndex(object dataReader, int columnIndex, [NotNullWhen(true)] out string? columnName)
        {
            // Needed because && short-circuits when the reader has no map, leaving the out value
            // otherwise unassigned.
            columnName = default;

            return _dataReaderToColumnsMap.TryGetValue(dataReader, out Dictionary<int, string>? indexToColumnMap) &&
                   indexToColumnMap.TryGetValue(columnIndex, out columnName);
        }

        public bool IsContextTracked(object dataReader)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out _);
        }

        public bool IsColumnTracked(object dataReader, int columnIndex)
        {
            return _dataReaderToColumnsMap.TryGetValue(dataReader, out Dictionary<int, string>? indexToColumnMap) && indexToColumnMap.ContainsKey(columnIndex);
        }
    }
}
