/*
 * Records identify a written column by name, index, table and schema, and a single value written
 * at a row and column.
 */
using System.Collections.Concurrent;
using System.Data.Common;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;

public record WriteColumnReference(string? ColumnName, int ColumnIndex, string? TableName, string? TableSchema)
{
    public string? ColumnName { get; init; } = ColumnName;
}

public record WriteColumnValue(string Value, int RowIndex, int ColumnIndex);
