namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

/// <summary>
///     A reference to a column to be written to.
/// </summary>
/// <param name="ColumnName">The name of the column.</param>
/// <param name="ColumnIndex">The index of the column (0 indexed).</param>
/// <param name="TableName">The name of the table.</param>
/// <param name="TableSchema">The schema of the table.</param>
public record WriteColumnReference(
    string ColumnName,
    int ColumnIndex,
    string TableName,
    string TableSchema);
