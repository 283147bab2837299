namespace LanlaTra.Telemetry.Performance
{
    using System.Collections.Generic;

    /// <summary>
    /// Records per-aspect, per-source-rule and per-sink-rule timings plus input sizes, and hands
    /// them out as reports; a rule must be set up before it is tracked.
    /// </summary>
    public interface IPerformanceTracker
    {
        /// <summary>
        /// Setup source rule metric.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        void SetupSourceMetric(string ruleId);

        /// <summary>
        /// Setup sink rule metric.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        void SetupSinkMetric(string ruleId);

        /// <summary>
        /// Track performance aspect.
        /// </summary>
        /// <param name="aspect">aspect.</param>
        /// <param name="timeInMilliseconds">take time in milliseconds.</param>
        void Track(PerformanceAspect aspect, double timeInMilliseconds);

        /// <summary>
        /// Track source rule.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        /// <param name="inputSize">input size.</param>
        /// <param name="timeInMilliseconds">take time in milliseconds.</param>
        void TrackSource(string ruleId, int inputSize, double timeInMilliseconds);

        /// <summary>
        /// Track sink rule.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        /// <param name="timeInMilliseconds">take time in milliseconds.</param>
        void TrackSink(string ruleId, double timeInMilliseconds);

        /// <summary>
        /// Track input size.
        /// </summary>
        /// <param name="inputSize">input size.</param>
        void TrackSource(int inputSize);

        /// <summary>
        /// Collect all performance metrics.
        /// </summary>
        /// <returns>A collection of PerformanceMetric.</returns>
        IList<PerformanceMetric> CollectPerformanceMetrics();

        /// <summary>
        /// Collect all source rule metrics.
        /// </summary>
        /// <returns>A collection of RuleMetrics.</returns>
        IList<RuleMetric> CollectRuleMetrics();

        /// <summary>
        /// Collect all input sizes.
        /// </summary>
        /// <returns>A collection of MetricsSize.</returns>
        IReadOnlyDictionary<string, decimal> CollectInputSizes();

        /// <summary>
        /// Collect all sink metrics.
        /// </summary>
        /// <returns>A collection of SinkMetric.</returns>
        IList<SinkMetric> CollectSinkMetrics();
    }
}
