/*
 * Identifies a column read by schema, table, name and position.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;

public record AccessedValue(string Column, string Table, string Schema, int ColumnIndex, bool IsSplat)
{
    /// <summary>
    /// A null schema prints as &lt;unknown&gt;; IsSplat is left out of the text.
    /// </summary>
    public override string ToString() => $"{Schema ?? "<unknown>"}.{Table}.{Column} (Index: {ColumnIndex})";
}
