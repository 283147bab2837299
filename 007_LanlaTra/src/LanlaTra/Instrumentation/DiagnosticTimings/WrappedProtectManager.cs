/*
 * Decorates ProtectManager so that each request-lifecycle callback runs inside a named profiler
 * step. The input-analysis callbacks also add their wall-clock time to the request's protect
 * context. Time spent in OnRequestStart, OnParametersResolved, OnBodyInputsReceived and
 * OnFileUploadsResolved accumulates under one metadata key, giving a per-request total of analysis
 * time. Time is recorded only when protect and the performance-metrics feature flag were both true
 * at construction. The flag is read once and does not follow later configuration changes.
 * Initialize, Configure and ShouldIgnoreEvent pass straight through untimed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProtectManager: IProtectManager
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly ProtectManager _protectManager;
        private readonly bool _performanceTimingsEnabled;

        public WrappedProtectManager(ProfilerProtectStepFactory profilerStepFactory, ProtectManager protectManager, IConfiguration configuration)
        {
            _profilerStepFactory = profilerStepFactory;
            _protectManager = protectManager;
            _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable") &&
                                         configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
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
            using (_profilerStepFactory.CreateStep("ProtectManager_OnRequestStart"))
            {
                // A using declaration is disposed at the end of the enclosing block, before the
                // outer profiler step. The elapsed time is therefore written to the context while
                // the step is still open.
                using var timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
                _protectManager.OnRequestStart(protectInfo);
            }
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            // This callback gets a profiler step but no PerformanceTimer, so response-time work is
            // never added to the analysis total.
            using (_profilerStepFactory.CreateStep("ProtectManager_OnRequestEnd"))
            {
                _protectManager.OnRequestEnd(protectInfo, response);
            }
        }

        public void OnParametersResolved(ProtectInfo protectInfo,
            IEnumerable<(string parameterName, IList<string> parameterValues)> parameters)
        {
            using (_profilerStepFactory.CreateStep("ProtectManager_OnParametersResolved"))
            {
                using var timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
                _protectManager.OnParametersResolved(protectInfo, parameters);
            }
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo,
            IEnumerable<StructuredDataInputPart> inputs)
        {
            using (_profilerStepFactory.CreateStep("ProtectManager_OnBodyInputsReceived"))
            {
                using var timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
                _protectManager.OnBodyInputsReceived(protectInfo, inputs);
            }
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            using (_profilerStepFactory.CreateStep("ProtectManager_OnFileUploadsResolved"))
            {
                using var timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
                _protectManager.OnFileUploadsResolved(protectInfo, fileNames);
            }
        }

        public bool ShouldIgnoreEvent()
        {
            return _protectManager.ShouldIgnoreEvent();
        }

        /// <summary>
        /// A readonly struct, so a disabled timer allocates nothing. It then holds only the false
        /// flag and two nulls, and Dispose returns at once.
        /// </summary>
        private readonly struct PerformanceTimer : IDisposable
        {
            private const string AnalysisKey = "Performance.Timings.Source.Analysis";
            private readonly bool _performanceTimingsEnabled;
            private readonly IProtectContext? _protectContext;
            private readonly Stopwatch? _timer;

            public PerformanceTimer(bool performanceTimingsEnabled, IProtectContext protectContext)
            {
                _performanceTimingsEnabled = performanceTimingsEnabled;
                // The context and stopwatch are kept only when timing is enabled, so a disabled
                // timer never reads or writes the context.
                _protectContext = _performanceTimingsEnabled ? protectContext: null;
                _timer = (_performanceTimingsEnabled ? Stopwatch.StartNew() : null);
            }

            public void Dispose()
            {
                if (!_performanceTimingsEnabled)
                {
                    return;
                }

                // Returns without recording if a null context was passed in. The check also lets
                // the nullable fields be used below without warnings.
                if (_timer == null || _protectContext == null)
                {
                    return;
                }

                _timer.Stop();
                // Adds to any earlier total rather than replacing it. For example, 1.5 ms from
                // OnRequestStart followed by 2.25 ms from OnParametersResolved leaves 3.75 under
                // AnalysisKey.
                if (_protectContext.TryGetMetadata(AnalysisKey, out double timing))
                {
                    _protectContext.AddOrUpdateMetadata(AnalysisKey, timing + _timer.Elapsed.TotalMilliseconds);
                } 
                else
                {
                    _protectContext.AddOrUpdateMetadata(AnalysisKey, _timer.Elapsed.TotalMilliseconds);
                }
            }
        }
    }
}
