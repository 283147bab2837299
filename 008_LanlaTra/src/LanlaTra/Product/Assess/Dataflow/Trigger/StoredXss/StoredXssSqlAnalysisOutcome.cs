/*
 * Base analysis outcome; failed outcomes carry a reason, and only successful outcomes lead to
 * taints.
 */
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;

public record StoredXssSqlAnalysisOutcome
{
}

public record FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason Reason) : StoredXssSqlAnalysisOutcome;
