/*
 * Record naming one written column, its position in the statement and its target table.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    public record WriteColumnReference(string ColumnName, int ColumnIndex, string TableName, string TableSchema);
}
