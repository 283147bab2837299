namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Base model for outcomes of our SQL analysis pass. Represents
    /// the visit operation for incoming SQL.
    /// </summary>
    public record StoredXssSqlAnalysisOutcome();

    /// <summary>
    /// Represents a failed outcome, along with a failure reason.
    /// </summary>
    /// <param name="Reason"><see cref="FailedStoredXssSqlAnalysisOutcome.Reason"/></param>
    public record FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason Reason) : StoredXssSqlAnalysisOutcome();
}
