/*
 * Links data reader objects to the command context that produced them and to the column indexes
 * tracked on them. Both maps are ConditionalWeakTables, so their entries do not keep a reader
 * alive.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;

public class DataReaderContextRepository
{
	private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap = new();
	private readonly ConditionalWeakTable<object, Dictionary<int, string>> _dataReaderToColumnsMap = new();

	public void TrackReader(object dataReader, CommandExecutionContext context)
	{
		// ConditionalWeakTable.Add throws if this reader already has a context, so each reader can
		// be tracked only once.
		_dataReaderToContextMap.Add(dataReader, context);
	}

	public bool TryGetReaderContext(object dataReader, out CommandExecutionContext? context)
	{
		return _dataReaderToContextMap.TryGetValue(dataReader, out context);
	}

	public void TrackReaderColumn(object dataReader, string columnName, int columnIndex)
	{
		// Creates an empty index-to-name map the first time a column is tracked for a reader.
		var taintedColumnsMap = _dataReaderToColumnsMap.GetOrCreateValue(dataReader);
		// The Dictionary is not thread-safe, so access is locked on the map itself. The first name
		// stored for an index is kept.
		lock (taintedColumnsMap)
		{
			if (!taintedColumnsMap.ContainsKey(columnIndex))
			{
				taintedColumnsMap.Add(columnIndex, columnName);
			}
		}
	}

	public bool IsContextTracked(object dataReader)
	{
		return _dataReaderToContextMap.TryGetValue(dataReader, out _);
	}

	public bool IsColumnTracked(object dataReader, int columnIndex)
	{
		return _dataReaderToColumnsMap.TryGetValue(dataReader, out var taintedColumnsMap) &&
		       taintedColumnsMap.ContainsKey(columnIndex);
	}
}
