/*
 * Record describing one column read by a SQL statement.
 */
namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs {
  public record ReadColumnReference(int ColumnIndex, string? ColumnAlias, string? TableName, string? TableSchema, string? TableColumn, bool IsSplat);
}
