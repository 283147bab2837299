/*
 * Record holding one written value's expression text, placed by row and column position.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    public record WriteColumnValue(string Value, int RowIndex, int ColumnIndex);
}
