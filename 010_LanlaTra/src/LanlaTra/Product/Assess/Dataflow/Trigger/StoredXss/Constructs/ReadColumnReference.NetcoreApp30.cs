/*
 * Immutable record describing one column read by a SQL statement, with its position and source
 * table.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
#nullable enable
    public record ReadColumnReference(
        int ColumnIndex,
        string? ColumnAlias,
        string? TableName,
        string? TableSchema,
        string? TableColumn,
        bool IsSplat);
#nullable restore
}
