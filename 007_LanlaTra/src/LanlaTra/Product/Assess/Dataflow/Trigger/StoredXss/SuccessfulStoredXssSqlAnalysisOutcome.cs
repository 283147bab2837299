using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Represents a successful SQL parse and analysis in which one or more
    /// stored XSS candidates were found
    /// </summary>
    public record SuccessfulStoredXssSqlAnalysisOutcome(
        IReadOnlyCollection<StoredValue> StoredValues,
        IReadOnlyCollection<AccessedValue> AccessedValues,
        string ParseContext)
        : StoredXssSqlAnalysisOutcome;
}
