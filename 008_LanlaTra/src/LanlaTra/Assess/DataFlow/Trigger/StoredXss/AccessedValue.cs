/*
 * Holds one column that a query reads, and its position among the query's results.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

public record AccessedValue(string Column, string Table, string Schema, int ColumnIndex, bool IsSplat)
{
    /// <summary>
    /// A null Schema prints as "&lt;unknown&gt;", and IsSplat is not shown.
    /// </summary>
    public override string ToString() =>
        $"{Schema ?? "<unknown>"}.{Table}.{Column} (Index: {ColumnIndex})";
}
