/*
 * Measures the duration of each protected request and turns the per-request timings stored in the
 * protect context metadata into aspect samples on the tracker, but only when the performance
 * metrics flag is on. BeginRequest stores a running Stopwatch under the start key. EndRequest must
 * follow on the same context: it stops that Stopwatch, records REQUEST_HANDLING, then reads the
 * source and sink analysis totals.
 */
namespace LanlaTra.Telemetry.Performance
{
    using DalteNo.Configurations;
    using LanlaTra.Product.Protect;
    using System.Diagnostics;

    public class ProtectRequestTimings : IProtectRequestTimings
    {
        public const string PerformanceTimingsRequestStartKey = "Performance.Timings.Request.Start";
        public const string PerformanceTimingsSourceAnalysisKey = "Performance.Timings.Source.Analysis";
        /// <summary>
        /// This key is shared with PerformanceTracker.TrackSink, which accumulates sink time under
        /// it.
        /// </summary>
        public const string PerformanceTimingsSinkAnalysisKey = "Performance.Timings.Sink.Analysis";

        private readonly IPerformanceTracker _performanceTracker;
        private readonly bool _performanceTimingsEnabled;

        public ProtectRequestTimings(IPerformanceTracker performanceTracker, IConfiguration configuration)
        {
            _performanceTracker = performanceTracker;
            // Read once at construction, so a later change to the setting has no effect on this
            // instance.
            _performanceTimingsEnabled = configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        public void BeginRequest(ProtectInfo protectInfo)
        {
            if (_performanceTimingsEnabled)
            {
                var protectRequest = protectInfo.ProtectContext;
                protectRequest?.AddOrUpdateMetadata(
                    PerformanceTimingsRequestStartKey,
                    Stopwatch.StartNew());
            }
        }

        public void EndRequest(ProtectInfo protectInfo)
        {
            if (!_performanceTimingsEnabled)
            {
                return;
            }

            var protectRequest = protectInfo.ProtectContext;
            if (protectRequest == null)
            {
                return;
            }

            // Without a stored stopwatch nothing is tracked, not even request handling.
            if (!protectRequest.TryGetMetadata(PerformanceTimingsRequestStartKey, out Stopwatch sw))
            {
                return;
            }

            sw.Stop();
            _performanceTracker.Track(PerformanceAspect.REQUEST_HANDLING, sw.Elapsed.TotalMilliseconds);

            // If no source analysis time was stored, the method returns here, so a sink total on
            // its own is never reported.
            if (!protectRequest.TryGetMetadata(PerformanceTimingsSourceAnalysisKey, out double sourceAnalysisTime))
            {
                return;
            }

            _performanceTracker.Track(PerformanceAspect.SOURCE_ANALYSIS, sourceAnalysisTime);

            if (protectRequest.TryGetMetadata(PerformanceTimingsSinkAnalysisKey, out double sinkAnalysisTime))
            {
                _performanceTracker.Track(PerformanceAspect.SINK_ANALYSIS, sinkAnalysisTime);
                // PROTECT_ANALYSIS is the sum of both phases. For example, 3 ms of source plus 4
                // ms of sink gives 7 ms.
                _performanceTracker.Track(
                    PerformanceAspect.PROTECT_ANALYSIS,
                    sinkAnalysisTime + sourceAnalysisTime);
                return;
            }

            // With no sink total, protect analysis equals the source time alone.
            _performanceTracker.Track(PerformanceAspect.PROTECT_ANALYSIS, sourceAnalysisTime);
        }
    }
}
