/*
 * Records one column a query reads: its position, alias, source table, schema and column, and a
 * splat flag.
 */
namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    public record ReadColumnReference(
        int          ColumnIndex,
        string       ColumnAlias,
        string       TableName,
        string       TableSchema,
        string       TableColumn,
        bool         IsSplat);
}
