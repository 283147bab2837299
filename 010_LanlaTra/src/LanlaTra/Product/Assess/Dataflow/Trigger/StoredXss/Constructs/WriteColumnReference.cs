/*
 * Immutable record holding a column's name, position, table name and schema.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
    public record WriteColumnReference(string ColumnName, int ColumnIndex, string TableName, string TableSchema);
}
