namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    using DalteNo.Logs;
#if FullFramework
    using LanlaTra.Instrumentation.Actions;
    using LanlaTra.Product.Protect.MethodEventHandlers;
#endif
    using StackExchange.Profiling;
    using System;

    /// <summary>
    /// A thin wrapper that interacts with the <see cref="MiniProfiler"/> static.
    /// <para>
    /// This class has no status check internally in order to improve performance on the call path
    /// of protecting events.
    /// </para>
    /// </summary>
    public class TelrarioMiniProfilerSensorProvider : ITelrarioMiniProfilerSensorProvider
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(TelrarioMiniProfilerSensorProvider));
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public TelrarioMiniProfilerSensorProvider(IWrappedTimingConfig wrappedTimingConfig)
        {
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        public TelrarioMiniProfiler Current
        {
            get
            {
                return _wrappedTimingConfig.TimingsEnabled ? TelrarioMiniProfiler.Current : null;
            }
            set
            {
                if (_wrappedTimingConfig.TimingsEnabled)
                {
                    TelrarioMiniProfiler.Current = value;
                }
            }
        }

        public TelrarioMiniProfiler StartNew(string profilerName = null)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Logger.Info(() => $"Starting {nameof(TelrarioMiniProfiler)} for: {profilerName}");

                return TelrarioMiniProfiler.StartNew(profilerName);
            }
            return null;
        }

        #region Sensor and Event processing details, some sensors don't observe Methods

        public void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.GetShouldRequestBeAnalyzedCallback(shouldRequestBeAnalyzed);
            }
        }

        public void TryEnterAsyncLocalScopeCallback(bool enteredScope)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.TryEnterAsyncLocalScopeCallback(enteredScope);
            }
        }

        public void LeaveAsyncLocalScopeCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.LeaveAsyncLocalScopeCallback();
            }
        }

        public void TryEnterThreadStaticScopeCallback(bool enteredScope)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.TryEnterThreadStaticScopeCallback(enteredScope);
            }
        }

        public void LeaveThreadStaticScopeCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.LeaveThreadStaticScopeCallback();
            }
        }

        public void TryEnterProtectScopeCallback(bool enteredScope)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.TryEnterProtectScopeCallback(enteredScope);
            }
        }

        public void LeaveProtectScopeCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.LeaveProtectScopeCallback();
            }
        }

        public void GetWrappedTaskDelegateCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.GetWrappedTaskDelegateCallback();
            }
        }

#if FullFramework
        public IDisposable SensorCallbackTimer(RuleActionPair pair)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = TelrarioMiniProfiler.Current;
            if (profiler == null)
            {
                return CachedNoOpDisposable;
            }

            IDisposable timer = new SensorCallbackTimer(profiler, pair);
            return timer;
        }

        public IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = TelrarioMiniProfiler.Current;
            if (profiler == null)
            {
                return CachedNoOpDisposable;
            }

            IDisposable timer = new ProtectSensorCallbackTimer(profiler, ruleId, methodEnter.GetType());
            return timer;
        }

        public IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            var profiler = TelrarioMiniProfiler.Current;
            if (profiler == null)
            {
                return CachedNoOpDisposable;
            }

            IDisposable timer = new ProtectSensorCallbackTimer(profiler, ruleId, afterEventHandler.GetType());
            return timer;
        }
#endif // #if FullFramework

        #endregion Sensor and Event processing details

        public void EventsObserved(int sourceCount, int propagationCount)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.EventsObserved(sourceCount, propagationCount);
            }
        }

        public void VulnerabilitiesObserved(int count)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.VulnerabilitiesObserved(count);
            }
        }

        public void InputObserved()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.InputObserved();
            }
        }

        public void SinkObserved()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.SinkObserved();
            }
        }

        public void AttackObserved()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                TelrarioMiniProfiler.Current?.AttackObserved();
            }
        }

        public void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler, bool inFlightTimings = false)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return;
            }

            var sensorOverheadData = new SensorOverheadData(profiler);
            if (inFlightTimings)
            {
                Logger.Info(
                    () => profiler.GetPerformanceDiagnosticOutput(sensorOverheadData, inFlightTimings));
            }
            else
            {
                if (sensorOverheadData.SensorOverhead <= 0.0m
                    || sensorOverheadData.SensorOverhead > _wrappedTimingConfig.MinimumSensorOverheadMs)
                {
                    Logger.Info(
                        () => profiler.GetPerformanceDiagnosticOutput(sensorOverheadData, inFlightTimings));
                }
                else
                {
                    Logger.Info(
                        () => 
                        $"Sensor Overhead: {sensorOverheadData.SensorOverhead:N2} ms is less than " +
                        $"{_wrappedTimingConfig.MinimumSensorOverheadMs:N0} ms (performance_timings.minimum_ms from config yaml)");
                }
            }
        }
    }
}
