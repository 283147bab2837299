/*
 * Immutable record describing one column that a SQL statement reads, with its position, alias and
 * source table.
 */
using LanlaTra.Antlr;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs
{
    public record ReadColumnReference(int ColumnIndex, string ColumnAlias, string TableName, string TableSchema, string TableColumn);
}
