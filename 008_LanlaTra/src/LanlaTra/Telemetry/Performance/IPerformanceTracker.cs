/*
 * Defines performance aspects, input size buckets and a tracker that records times per aspect, per
 * source rule with input size, and per sink rule, then returns them as performance, rule, input
 * size and sink metrics.
 */
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    public enum PerformanceAspect
    {
        REQUEST_HANDLING = 0,
        PROTECT_ANALYSIS = 1,
        SOURCE_ANALYSIS = 2,
        SINK_ANALYSIS = 3
    }

    /// <summary>
    /// The values rise by factors of ten, from 100 to 100,000, and ENORMOUS is int.MaxValue, so no
    /// int size is larger than ENORMOUS; a size of 5,000, for example, lies between LARGE and
    /// XLARGE.
    /// </summary>
    public enum InputSize
    {
        NORMAL = 100,
        LARGE = 1_000,
        XLARGE = 10_000,
        XXLARGE = 100_000,
        ENORMOUS = int.MaxValue
    }

    public interface IPerformanceTracker
    {
        /// <summary>
        /// Source and sink metrics are set up per rule id, separately from the Track calls that
        /// record times against them.
        /// </summary>
        void SetupSourceMetric(string ruleId);
        void SetupSinkMetric(string ruleId);
        void Track(PerformanceAspect aspect, double timeInMilliseconds);
        void TrackSource(string ruleId, int inputSize, double timeInMilliseconds);
        /// <summary>
        /// This overload takes only the input size, with no rule id or time.
        /// </summary>
        void TrackSource(int inputSize);
        void TrackSink(string ruleId, double timeInMilliseconds);
        IList<PerformanceMetric> CollectPerformanceMetrics();
        IList<RuleMetric> CollectRuleMetrics();
        IReadOnlyDictionary<string, decimal> CollectInputSizes();
        IList<SinkMetric> CollectSinkMetrics();
    }
}
