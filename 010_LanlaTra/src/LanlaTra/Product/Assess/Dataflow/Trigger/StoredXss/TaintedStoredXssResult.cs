/*
 * Holds one stored XSS finding: the read and write SQL, when and where the write happened, and the
 * tainted table and column.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public record TaintedStoredXssResult(
        string ReadSqlText,
        string WriteSqlText,
        DateTimeOffset WriteTimestamp,
        string WriteRequestUrl,
        string TaintedTableFullName,
        string TaintedColumnName) : StoredXssResult;
}
