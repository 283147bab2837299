using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    /// <inheritdoc />
    public record RuleMetric(
        string RuleId,
        InputSize Size,
        IReadOnlyDictionary<string, decimal> Metrics
    );
}
