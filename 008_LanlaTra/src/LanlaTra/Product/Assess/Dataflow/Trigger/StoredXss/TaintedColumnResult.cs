/*
 * Outcome of checking a column for taint: either tainted, with its source SQL, request URL and
 * time, or the shared not-tainted instance.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public record TaintedColumnResult
    {
        public static NotTaintedColumnResult NotTainted { get; } = new NotTaintedColumnResult();
    }

    public record IsTaintedColumnResult(string SourceSqlText, string SourceRequestUrl, DateTimeOffset SourceTimestamp) : TaintedColumnResult;

    public record NotTaintedColumnResult : TaintedColumnResult;
}
