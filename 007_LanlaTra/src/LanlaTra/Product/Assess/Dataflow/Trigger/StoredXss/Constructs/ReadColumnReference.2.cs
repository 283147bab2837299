/*
 * Holds one column reference as a positional record, compared by value.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs
{
	public record ReadColumnReference(
		int ColumnIndex,
		string ColumnAlias,
		string TableName,
		string TableSchema,
		string TableColumn,
		bool IsSplat);
}
