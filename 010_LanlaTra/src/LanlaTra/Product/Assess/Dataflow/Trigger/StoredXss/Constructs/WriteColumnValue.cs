/*
 * Immutable record pairing a string value with its row and column indexes.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
    public record WriteColumnValue(string Value, int RowIndex, int ColumnIndex);
}
