/*
 * Describes one column a read statement reads, including its source table.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
	public record ReadColumnReference(int ColumnIndex, string ColumnAlias, string TableName, string TableSchema, string TableColumn, bool IsSplat);
}
