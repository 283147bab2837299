namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// The base class for representing results of code analysis relating to Stored XSS detection.
    /// </summary>
    public record StoredXssSqlAnalysisOutcome;

    /// <summary>
    /// Represents a failed analysis.
    /// </summary>
    /// <param name="Reason">The reason for the failure.</param>
    public record FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason Reason) :
        StoredXssSqlAnalysisOutcome;
}
