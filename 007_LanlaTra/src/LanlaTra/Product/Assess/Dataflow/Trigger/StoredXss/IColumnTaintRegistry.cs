/*
 * Registry keyed by database key, column, schema and table: AddTaintedColumn records a column
 * along with its source SQL text and request URL, and GetTaintedColumn looks a column up by the
 * same four keys.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public interface IColumnTaintRegistry
    {
        void AddTaintedColumn(
            object taintedDatabaseKey,
            string taintedColumn,
            string taintedTableSchema,
            string taintedTableName,
            string sourceSqlText,
            string sourceRequestUrl);

        TaintedColumnResult GetTaintedColumn(
            object taintedDatabaseKey,
            string taintedColumn,
            string taintedTableSchema,
            string taintedTableName);
    }
}
