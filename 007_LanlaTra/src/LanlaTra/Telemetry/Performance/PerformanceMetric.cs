using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
  /// <summary>
  /// Value type representing an aspect's metrics.
  /// </summary>
  /// <param name="Aspect">The aspect.</param>
  /// <param name="Metrics">The metrics.</param>
  public record PerformanceMetric(
    PerformanceAspect Aspect,
    IReadOnlyDictionary<string, decimal> Metrics
  );
}
