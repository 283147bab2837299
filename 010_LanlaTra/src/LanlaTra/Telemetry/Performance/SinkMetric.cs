/*
 * Pairs a sink rule id with its collected timing histogram values.
 */
namespace LanlaTra.Telemetry.Performance;

using System.Collections.Generic;

public record SinkMetric(string RuleId, IReadOnlyDictionary<string, decimal> Metrics);
