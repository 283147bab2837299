/*
 * Decorates ProtectManager so each request-phase callback runs inside a profiler step. The
 * analysis callbacks also add their elapsed wall time to a running total stored in the request's
 * protect context metadata. Initialize, Configure and ShouldIgnoreEvent forward without
 * measurement, and OnRequestEnd is stepped but not timed. For one context, the total under the
 * single metadata key sums OnRequestStart, OnParametersResolved, OnBodyInputsReceived and
 * OnFileUploadsResolved. That total is only collected when both the protect and
 * performance-metrics flags were on at construction.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Telemetry.Performance;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Wraps the <see cref="ProtectManager"/>
    /// </summary>
    public class WrappedProtectManager : IProtectManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly ProtectManager _protectManager;
        private readonly bool _performanceTimingsEnabled;

        public WrappedProtectManager(ProfilerProtectStepFactory profilerStepFactory, ProtectManager protectManager, IConfiguration configuration)
        {
            _profilerStepFactory = profilerStepFactory;
            _protectManager = protectManager;
            // Read once here, so later configuration changes do not reach this flag; both settings
            // must be true for PerformanceTimer to do any work.
            _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable") && configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            _protectManager.Initialize(protectSettings, appProtectSettings);
        }

        public void Configure(IConfiguration config, ProtectSettings protect, AppProtectSettings appProtectSettings)
        {
            _protectManager.Configure(config, protect, appProtectSettings);
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnRequestStart));
            // Declared after the step, so it is disposed first: the elapsed time is written to
            // metadata before the profiler step closes, and the measured span excludes creating
            // the step.
            using var _ = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
            _protectManager.OnRequestStart(protectInfo);
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnRequestEnd));
            // Because this method is called when request ends, we can't record timings, because this method
            // is the one that writes performance metrics to the logs :-)
            _protectManager.OnRequestEnd(protectInfo, response);
        }

        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string, IList<string>)> parameters)
        {
            using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnParametersResolved));
            using var _ = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
            _protectManager.OnParametersResolved(protectInfo, parameters);
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
        {
            using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnBodyInputsReceived));
            using var _ = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
            _protectManager.OnBodyInputsReceived(protectInfo, inputs);
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnFileUploadsResolved));
            using var _ = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
            _protectManager.OnFileUploadsResolved(protectInfo, fileNames);
        }

        public bool ShouldIgnoreEvent()
        {
            return _protectManager.ShouldIgnoreEvent();
        }

        /// <summary>
        /// Stopwatch that will add total time to context when disposed (only if performance timings feature is enabled)
        /// </summary>
        private readonly struct PerformanceTimer : IDisposable
        {
            private readonly bool _performanceTimingsEnabled;
            private readonly IProtectContext _protectContext;
            private readonly Stopwatch _timer;

            public PerformanceTimer(bool performanceTimingsEnabled, IProtectContext protectContext)
            {
                _performanceTimingsEnabled = performanceTimingsEnabled;
                // When disabled, the context and stopwatch stay null, so no Stopwatch is allocated
                // or started on that path.
                _protectContext = performanceTimingsEnabled ? protectContext : null;
                _timer = performanceTimingsEnabled ? Stopwatch.StartNew() : null;
            }

            public void Dispose()
            {
                if (!_performanceTimingsEnabled)
                    return;

                // Skips recording when an enabled timer was given a null protect context.
                if (_timer == null || _protectContext == null)
                    return;
                
                _timer.Stop();

                var key = "Performance.Timings.Source.Analysis";
                // Adds to the existing total rather than overwriting: with 1.5 ms already stored
                // and 0.75 ms elapsed, 2.25 ms is stored. If the lookup returns false, the elapsed
                // time alone becomes the new value.
                if (_protectContext.TryGetMetadata(key, out double result))
                    _protectContext.AddOrUpdateMetadata(key, result + _timer.Elapsed.TotalMilliseconds);
                else
                    _protectContext.AddOrUpdateMetadata(key, _timer.Elapsed.TotalMilliseconds);
            }
        }
    }
}
