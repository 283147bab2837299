using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    /// <inheritdoc />
    public record PerformanceMetric(
        PerformanceAspect Aspect,
        IReadOnlyDictionary<string, decimal> Metrics
    );
}
