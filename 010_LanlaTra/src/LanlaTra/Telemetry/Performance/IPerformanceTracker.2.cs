/*
 * Tracks performance timings in milliseconds by aspect, by source rule with an input size, and by
 * sink rule. One TrackSource overload takes only an input size. The Collect methods return
 * performance, rule and sink metrics, plus input sizes keyed by string.
 */
using System.Collections.Generic;
using LanlaTra.Product.Protect;

namespace LanlaTra.Telemetry.Performance
{
    public interface IPerformanceTracker
    {
        void SetupSourceMetric(string ruleId);
        void SetupSinkMetric(string ruleId);
        void Track(PerformanceAspect aspect, double timeInMilliseconds);
        void TrackSource(string ruleId, int inputSize, double timeInMilliseconds);
        void TrackSource(int inputSize);
        void TrackSink(string ruleId, double timeInMilliseconds);

        IList<PerformanceMetric> CollectPerformanceMetrics();
        IList<RuleMetric> CollectRuleMetrics();
        IReadOnlyDictionary<string, decimal> CollectInputSizes();
        IList<SinkMetric> CollectSinkMetrics();
    }
}
