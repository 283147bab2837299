/*
 * Carries a detected stored XSS finding: the read and write SQL texts, the write's timestamp and
 * request URL, and the tainted table and column.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public record TaintedStoredXssResult(
        string ReadSqlText,
        string WriteSqlText,
        DateTimeOffset WriteTimestamp,
        string WriteRequestUrl,
        string TaintedTableFullName,
        string TaintedColumnName)
        : StoredXssResult;
}
