/*
 * Collects timing and size histograms for a protection pipeline, grouped by performance aspect, by
 * source rule and input size category, and by sink rule. The constructor builds one timing
 * histogram per PerformanceAspect value plus a single size histogram. Per-rule histograms are
 * created on demand by the two Setup methods, and each must exist before the matching TrackSource
 * or TrackSink call, otherwise the sample is dropped with a warning. Every Track and Setup method
 * catches and logs its exceptions so that measuring never interrupts the caller, while the Collect
 * methods read the histograms with no exception handling. TrackSink also adds its time into the
 * current thread's protect context, where ProtectRequestTimings reads it when the request ends.
 */
namespace LanlaTra.Telemetry.Performance
{
    using DalteNo.Logs;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Nothing here removes a rule once it is set up, so the rule and sink dictionaries only grow
    /// for the lifetime of the instance.
    /// </summary>
    public class PerformanceTracker : IPerformanceTracker
    {
        /// <summary>
        /// Shared by all instances and used only to log warnings for exceptions caught in the Setup
        /// and Track methods.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PerformanceTracker));

        /// <summary>
        /// Thread data container.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Performance timings.
        /// </summary>
        private readonly Dictionary<PerformanceAspect, MetricTimings> _performanceTimings;

        /// <summary>
        /// Input rule timings.
        /// </summary>
        private readonly Dictionary<string, Dictionary<InputSize, MetricTimings>> _inputRuleTimings;

        /// <summary>
        /// Input rule sizes.
        /// </summary>
        private readonly MetricSizes _inputRuleSizes;

        /// <summary>
        /// Holds one evaluation-time histogram per sink rule, filled by SetupSinkMetric and fed by
        /// TrackSink. A rule id appears at most once because setup checks ContainsKey first.
        /// </summary>
        private readonly Dictionary<string, MetricTimings> _sinkTimings;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformanceTracker"/> class.
        /// </summary>
        /// <param name="threadDataContainer">thread data container.</param>
        public PerformanceTracker(IThreadDataContainer threadDataContainer)
        {
            // Used only by TrackSink to reach the protect context bound to the calling thread.
            _threadDataContainer = threadDataContainer;

            _performanceTimings = [];
            // Every aspect is pre-filled here, so Track never misses a key for a defined enum
            // value and CollectPerformanceMetrics can index without checks.
            foreach (PerformanceAspect performanceAspect in Enum.GetValues(typeof(PerformanceAspect)).Cast<PerformanceAspect>())
            {
                // Bucket bounds ascend from 10 microseconds to one minute, with TimeSpan.MaxValue
                // as the last catch-all bound. Every aspect uses the same metric name requestTime;
                // the aspect itself is attached only when metrics are collected. The same ladder
                // is repeated in both Setup methods.
                var metricTimings = new MetricTimings("requestTime")
                   .AddBucket(TimeSpanEx.FromMicroseconds(10))
                   .AddBucket(TimeSpanEx.FromMicroseconds(100))
                   .AddBucket(TimeSpanEx.FromMicroseconds(500))
                   .AddBucket(TimeSpan.FromMilliseconds(1))
                   .AddBucket(TimeSpan.FromMilliseconds(5))
                   .AddBucket(TimeSpan.FromMilliseconds(10))
                   .AddBucket(TimeSpan.FromMilliseconds(50))
                   .AddBucket(TimeSpan.FromMilliseconds(100))
                   .AddBucket(TimeSpan.FromMilliseconds(250))
                   .AddBucket(TimeSpan.FromMilliseconds(500))
                   .AddBucket(TimeSpan.FromSeconds(1))
                   .AddBucket(TimeSpan.FromSeconds(10))
                   .AddBucket(TimeSpan.FromMinutes(1))
                   .AddFinalBucket(TimeSpan.MaxValue);

                _performanceTimings.Add(performanceAspect, metricTimings);
            }

            // The rule and sink maps start empty and are filled only through SetupSourceMetric and
            // SetupSinkMetric.
            _inputRuleTimings = [];
            _sinkTimings = [];

            // Size bounds run 10, 100, 1024, 10240, 102400, 1048576 and 10485760, then
            // int.MaxValue, so every int value has a bound at or above it. This one histogram is
            // shared by all rules, because TrackSource(int) takes no rule id.
            _inputRuleSizes = new MetricSizes("ruleInputSize")
                .AddBucket(10)
                .AddBucket(100)
                .AddBucket(1024)
                .AddBucket(1024 * 10)
                .AddBucket(1024 * 100)
                .AddBucket(1024 * 1024)
                .AddBucket(1024 * 1024 * 10)
                .AddFinalBucket(int.MaxValue);
        }

        /// <summary>
        /// Setup source rule metrics.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        public void SetupSourceMetric(string ruleId)
        {
            // A null ruleId makes ContainsKey throw ArgumentNullException, which lands in the
            // catch and only logs a warning.
            try
            {
                // Setting up the same rule again is a no-op, so its existing histograms are kept
                // rather than reset.
                if (_inputRuleTimings.ContainsKey(ruleId))
                {
                    return;
                }

                var inputSizesTimings = new Dictionary<InputSize, MetricTimings>();
                // Creates one histogram for each InputSize value, so TrackSource can index any
                // defined category without a missing key.
                foreach (InputSize inputSizes in Enum.GetValues(typeof(InputSize)).Cast<InputSize>())
                {
                    // Uses the same bucket ladder as the aspect histograms, under the metric name
                    // ruleEvaluationTime.
                    var metricTimings = new MetricTimings("ruleEvaluationTime")
                        .AddBucket(TimeSpanEx.FromMicroseconds(10))
                        .AddBucket(TimeSpanEx.FromMicroseconds(100))
                        .AddBucket(TimeSpanEx.FromMicroseconds(500))
                        .AddBucket(TimeSpan.FromMilliseconds(1))
                        .AddBucket(TimeSpan.FromMilliseconds(5))
                        .AddBucket(TimeSpan.FromMilliseconds(10))
                        .AddBucket(TimeSpan.FromMilliseconds(50))
                        .AddBucket(TimeSpan.FromMilliseconds(100))
                        .AddBucket(TimeSpan.FromMilliseconds(250))
                        .AddBucket(TimeSpan.FromMilliseconds(500))
                        .AddBucket(TimeSpan.FromSeconds(1))
                        .AddBucket(TimeSpan.FromSeconds(10))
                        .AddBucket(TimeSpan.FromMinutes(1))
                        .AddFinalBucket(TimeSpan.MaxValue);

                    inputSizesTimings.Add(inputSizes, metricTimings);
                }

                // The rule is added only after all its size histograms are built, so a rule id
                // present in the map always has the full set.
                _inputRuleTimings.Add(ruleId, inputSizesTimings);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.SetupSourceMetric)} RuleId: {ruleId}");
            }
        }

        /// <summary>
        /// Setup sink rule metrics.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        public void SetupSinkMetric(string ruleId)
        {
            try
            {
                // Repeat setup for a sink rule keeps its existing histogram untouched.
                if (_sinkTimings.ContainsKey(ruleId))
                {
                    return;
                }

                // Builds one histogram per sink rule, with no split by input size, using the
                // shared ladder and the name sinkEvaluationTime.
                MetricTimings metricTimings = new MetricTimings("sinkEvaluationTime")
                    .AddBucket(TimeSpanEx.FromMicroseconds(10))
                    .AddBucket(TimeSpanEx.FromMicroseconds(100))
                    .AddBucket(TimeSpanEx.FromMicroseconds(500))
                    .AddBucket(TimeSpan.FromMilliseconds(1))
                    .AddBucket(TimeSpan.FromMilliseconds(5))
                    .AddBucket(TimeSpan.FromMilliseconds(10))
                    .AddBucket(TimeSpan.FromMilliseconds(50))
                    .AddBucket(TimeSpan.FromMilliseconds(100))
                    .AddBucket(TimeSpan.FromMilliseconds(250))
                    .AddBucket(TimeSpan.FromMilliseconds(500))
                    .AddBucket(TimeSpan.FromSeconds(1))
                    .AddBucket(TimeSpan.FromSeconds(10))
                    .AddBucket(TimeSpan.FromMinutes(1))
                    .AddFinalBucket(TimeSpan.MaxValue);

                _sinkTimings.Add(ruleId, metricTimings);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.SetupSinkMetric)} RuleId: {ruleId}");
            }
        }

        /// <summary>
        /// Track performance aspect.
        /// </summary>
        /// <param name="aspect">aspect.</param>
        /// <param name="timeInMilliseconds">take time in milliseconds.</param>
        public void Track(PerformanceAspect aspect, double timeInMilliseconds)
        {
            try
            {
                // The indexer throws KeyNotFoundException only for a value outside the enum, since
                // the constructor added every defined one. That case is logged below and the
                // sample is dropped.
                _performanceTimings[aspect].AddValueMilliseconds(timeInMilliseconds);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.Track)} PerformanceAspect: {aspect}");
            }
        }

        /// <summary>
        /// Track source rule.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        /// <param name="inputSize">input size.</param>
        /// <param name="timeInMilliseconds">take time in millilseconds.</param>
        public void TrackSource(string ruleId, int inputSize, double timeInMilliseconds)
        {
            try
            {
                // Throws KeyNotFoundException if SetupSourceMetric was not called for this rule.
                // The sample is then lost and only a warning is logged.
                var inputSizesTimings = _inputRuleTimings[ruleId];
                // Maps the raw size to its category. The raw size itself is not recorded here;
                // TrackSource(int) feeds the shared size histogram separately.
                InputSize sizeType = InputSizeConvertor.Convert(inputSize);
                inputSizesTimings[sizeType].AddValueMilliseconds(timeInMilliseconds);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.TrackSource)} RuleId: {ruleId}");
            }
        }

        /// <summary>
        /// Track sink rule.
        /// </summary>
        /// <param name="ruleId">rule id.</param>
        /// <param name="timeInMilliseconds">take time in milliseconds.</param>
        public void TrackSink(string ruleId, double timeInMilliseconds)
        {
            try
            {
                // A missing setup throws here, before anything is written to the protect context.
                MetricTimings timing = _sinkTimings[ruleId];
                var currentTimeInMilliseconds = timeInMilliseconds;
                timing.AddValueMilliseconds(currentTimeInMilliseconds);

                // ThreadData is read on each call, so the total goes to whatever request context
                // is bound to the calling thread. The per-rule histogram is already updated even
                // if this read throws.
                var protectContext = _threadDataContainer.ThreadData.ProtectContext;
                // Without a protect context, only the histogram is updated and no per-request
                // total is kept.
                if (protectContext == null)
                {
                    return;
                }

                var metadataname = ProtectRequestTimings.PerformanceTimingsSinkAnalysisKey;
                // Sums across all sink calls of one request. For example, sinks taking 2.5 ms and
                // 1.5 ms leave 4.0 ms under this key, which ProtectRequestTimings.EndRequest later
                // reports as SINK_ANALYSIS.
                if (protectContext.TryGetMetadata(metadataname, out double sinkAnalysisTime))
                {
                    protectContext.AddOrUpdateMetadata(metadataname, sinkAnalysisTime + timeInMilliseconds);
                }
                else
                {
                    // The first sink call of a request starts the total with its own time.
                    protectContext.AddOrUpdateMetadata(metadataname, timeInMilliseconds);
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.TrackSink)} RuleId: {ruleId}");
            }
        }

        /// <summary>
        /// Track input size.
        /// </summary>
        /// <param name="inputSize">input size.</param>
        public void TrackSource(int inputSize)
        {
            try
            {
                // Works separately from the per-rule overload, which records time by size category
                // but not the size itself.
                _inputRuleSizes.AddValue(inputSize);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Error in {nameof(this.TrackSource)} (InputSize)");
            }
        }

        /// <summary>
        /// Collect all performance metrics.
        /// </summary>
        /// <returns>A collection of PerformanceMetric.</returns>
        public IList<PerformanceMetric> CollectPerformanceMetrics()
        {
            var metricsPerformance = new List<PerformanceMetric>();
            // Iterates the enum values rather than the dictionary, so there is one entry per
            // aspect even for aspects never tracked.
            foreach (PerformanceAspect performanceAspect in Enum.GetValues(typeof(PerformanceAspect)).Cast<PerformanceAspect>())
            {
                var metricsPerformanceTimings = _performanceTimings[performanceAspect].CollectMetrics();
                metricsPerformance.Add(new PerformanceMetric(performanceAspect, metricsPerformanceTimings));
            }

            return metricsPerformance;
        }

        /// <summary>
        /// Collect all source rule metrics.
        /// </summary>
        /// <returns>A collection of RuleMetric.</returns>
        public IList<RuleMetric> CollectRuleMetrics()
        {
            // The capacity is the rule count, but the list receives one RuleMetric per rule and
            // InputSize pair. For example, 3 rules with 4 size categories give 12 entries.
            var metricsPerformance = new List<RuleMetric>(_inputRuleTimings.Count);
            foreach (var ruleTimings in _inputRuleTimings)
            {
                foreach (var inputSizeTimings in ruleTimings.Value)
                {
                    var metricsPerformanceTimings = inputSizeTimings.Value.CollectMetrics();
                    metricsPerformance.Add(new RuleMetric(ruleTimings.Key, inputSizeTimings.Key, metricsPerformanceTimings));
                }
            }

            return metricsPerformance;
        }

        /// <summary>
        /// Collect all input sizes.
        /// </summary>
        /// <returns>A collection of MetricsSize.</returns>
        public IReadOnlyDictionary<string, decimal> CollectInputSizes()
        {
            // Returns the shared size histogram's output with no rule id attached, because sizes
            // are not recorded per rule.
            return _inputRuleSizes.CollectMetrics();
        }

        /// <summary>
        /// Collect all sink metrics.
        /// </summary>
        /// <returns>A collection of SinkMetric.</returns>
        public IList<SinkMetric> CollectSinkMetrics()
        {
            var sinkMetrics = new List<SinkMetric>();
            // Yields one SinkMetric per sink rule set up so far, in the order the Dictionary
            // enumerates them.
            foreach (var kvp in _sinkTimings)
            {
                var timings = kvp.Value.CollectMetrics();
                sinkMetrics.Add(new SinkMetric(kvp.Key, timings));
            }

            return sinkMetrics;
        }
    }
}
