/*
 * Contract for recording tainted database columns and looking them up again. Columns are keyed by
 * database key, column, schema and table. Each record also keeps the SQL text and request URL that
 * tainted it.
 */
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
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
