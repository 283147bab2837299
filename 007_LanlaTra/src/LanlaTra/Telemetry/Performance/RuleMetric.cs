using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    /// <summary>
    /// Value type representing a rule's metrics.
    /// </summary>
    /// <param name="RuleId">The rule id.</param>
    /// <param name="Size">The input size.</param>
    /// <param name="Metrics">The metrics.</param>
    public record RuleMetric(
        string RuleId,
        InputSize Size,
        IReadOnlyDictionary<string, decimal> Metrics
    );
}
