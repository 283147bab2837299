/*
 * Records which database columns have received tainted data, and when, so later reads can be
 * checked against them. A column is identified by its database key, which is compared with its own
 * Equals, plus column, schema and table names, which are compared without regard to case.
 * AddTaintedColumn keeps only the first record for a key, stamped with the clock's current time.
 * GetTaintedColumn returns that record, or TaintedColumnResult.NotTainted when none exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Wrappers;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;

public class ColumnTaintRegistry : IColumnTaintRegistry
{
	private readonly IClockWrap _clockWrap;

	private readonly ConcurrentDictionary<TaintedColumnKey, TaintedColumnResult> _taintedColumns =
		new(new CaseInsensitiveTaintedColumnKeyComparer());

	public ColumnTaintRegistry(IClockWrap clockWrap)
	{
		_clockWrap = clockWrap;
	}

	public void AddTaintedColumn(
		object taintedDatabaseKey,
		string taintedColumn,
		string taintedTableSchema,
		string taintedTableName,
		string? sourceSqlText,
		string? sourceRequestUrl)
	{
		var key = new TaintedColumnKey(
			taintedDatabaseKey,
			taintedColumn,
			taintedTableSchema,
			taintedTableName);

		// Skips building a result and reading the clock when the column is already known. If two
		// threads race past this check, TryAdd still keeps only the first value.
		if (_taintedColumns.ContainsKey(key)) return;

		TaintedColumnResult taintedResult = new IsTaintedColumnResult(sourceSqlText, sourceRequestUrl, _clockWrap.Now());
		_taintedColumns.TryAdd(key, taintedResult);
	}

	public TaintedColumnResult GetTaintedColumn(
			object taintedDatabaseKey,
			string taintedColumn,
			string taintedTableSchema,
			string taintedTableName)
	{
		var key = new TaintedColumnKey(
			taintedDatabaseKey,
			taintedColumn,
			taintedTableSchema,
			taintedTableName);

		// A stored null value is reported the same as a missing key, so callers never receive
		// null.
		return _taintedColumns.TryGetValue(key, out var isTaintedColumnResult)
			? isTaintedColumnResult ?? TaintedColumnResult.NotTainted
			: TaintedColumnResult.NotTainted;
	}

	private record TaintedColumnKey(
		object TaintedDatabaseKey,
		string TaintedColumnName,
		string TaintedTableSchema,
		string TaintedTableName);

	private class CaseInsensitiveTaintedColumnKeyComparer : IEqualityComparer<TaintedColumnKey>
	{
		/// <summary>
		/// Both sides must be keys of the same runtime type. For example, "Users"/"dbo"/"Name"
		/// matches "USERS"/"DBO"/"name" in the same database.
		/// </summary>
		public bool Equals(TaintedColumnKey x, TaintedColumnKey y)
		{
			if (x == null && y == null) return true;
			if (x == null || y == null || x.GetType() != y.GetType()) return false;
			return (x.TaintedDatabaseKey != null
				       ? x.TaintedDatabaseKey.Equals(y.TaintedDatabaseKey)
				       : y.TaintedDatabaseKey == null)
			       && string.Equals(
				       x.TaintedColumnName,
				       y.TaintedColumnName,
				       StringComparison.OrdinalIgnoreCase)
			       && string.Equals(
				       x.TaintedTableSchema,
				       y.TaintedTableSchema,
				       StringComparison.OrdinalIgnoreCase)
			       && string.Equals(
				       x.TaintedTableName,
				       y.TaintedTableName,
				       StringComparison.OrdinalIgnoreCase);
		}

		public int GetHashCode(TaintedColumnKey obj)
		{
			unchecked
			{
				// Hashes each name with OrdinalIgnoreCase so keys that Equals treats as equal
				// share a hash. The parts are combined by multiplying and XOR-ing, and overflow
				// wraps inside unchecked.
				int hashCode = obj.TaintedDatabaseKey?.GetHashCode() ?? 0;
				hashCode = (hashCode * 397) ^ (obj.TaintedColumnName is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TaintedColumnName));
				hashCode = (hashCode * 397) ^ (obj.TaintedTableSchema is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TaintedTableSchema));
				return (hashCode * 397) ^ (obj.TaintedTableName is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.TaintedTableName));
			}
		}
	}
}
