using System;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;

public record TaintedStoredXssResult(
        string ReadSqlText,
        string WriteSqlText,
        DateTimeOffset WriteTimestamp,
        string WriteRequestUrl,
        string TaintedTableFullName,
        string TaintedColumnName)
    : StoredXssResult;
