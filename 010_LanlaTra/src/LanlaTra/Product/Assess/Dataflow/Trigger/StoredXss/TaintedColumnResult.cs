/*
 * Reports whether a column is tainted: a tainted result carries its source SQL, request URL and
 * timestamp.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public record TaintedColumnResult
    {
        /// <summary>
        /// Shared single not-tainted instance.
        /// </summary>
        public static NotTaintedColumnResult NotTainted { get; } = new NotTaintedColumnResult();
    }

    public record IsTaintedColumnResult(string SourceSqlText, string SourceRequestUrl, System.DateTimeOffset SourceTimestamp) : TaintedColumnResult;

    public record NotTaintedColumnResult : TaintedColumnResult;
}
