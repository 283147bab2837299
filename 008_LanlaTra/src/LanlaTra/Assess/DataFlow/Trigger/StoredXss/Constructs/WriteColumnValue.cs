namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

/// <summary>
///     A value and the associated column.
/// </summary>
/// <param name="Value">The value being written to the column.</param>
/// <param name="RowIndex">The index of the row being written to (0 indexed).</param>
/// <param name="ColumnIndex">
///     The index of the value being written. This should correspond to a <see cref="WriteColumnReference" />.
/// </param>
public record WriteColumnValue(
    string Value,
    int RowIndex,
    int ColumnIndex);
