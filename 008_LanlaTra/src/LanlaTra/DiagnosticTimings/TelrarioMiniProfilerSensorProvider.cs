/*
 * Gates all sensor timing work on TimingsEnabled. When it is off, Current reads null and ignores
 * writes, StartNew returns null, the scope callbacks do nothing, the timer methods return one
 * shared do-nothing disposable, and no diagnostics are logged. When it is on, calls go to the
 * static TelrarioMiniProfiler.Current, sensor callbacks are wrapped in timers that add their
 * elapsed time to that profiler's callback tables, and a summary is logged at a level chosen by
 * sensor overhead.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using DalteNo.Logs;
using LanlaTra.Actions;
using LanlaTra.Protect.MethodEventHandlers;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.DiagnosticTimings
{
    /// <inheritdoc />
    /// <summary>
    /// Provides methods for creating and capturing function call timings in Sensors.
    /// Most methods will do nothing if performance timings are disabled.
    /// </summary>
    public class TelrarioMiniProfilerSensorProvider : ITelrarioMiniProfilerSensorProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioMiniProfilerSensorProvider");
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();
        private readonly IWrappedTimingConfig _wrappedTimingConfig;

        public TelrarioMiniProfilerSensorProvider(IWrappedTimingConfig wrappedTimingConfig)
        {
            _wrappedTimingConfig = wrappedTimingConfig;
        }

        /// <summary>
        /// The forwarding methods below go through this property, so a disabled config hides any
        /// profiler still set on TelrarioMiniProfiler.Current.
        /// </summary>
        public TelrarioMiniProfiler Current
        {
            get => _wrappedTimingConfig.TimingsEnabled 
                ? TelrarioMiniProfiler.Current 
                : null;

            // When timings are off, the assignment is discarded without error.
            set
            { 
                if (_wrappedTimingConfig.TimingsEnabled)
                {
                    TelrarioMiniProfiler.Current = value; 
                }
            }
        }

        /// <summary>
        /// Create and start a new instance of TelrarioMiniProfiler.
        /// This will fail silently if PerformanceTiming.Diagnostics is disabled.
        /// </summary>
        public TelrarioMiniProfiler StartNew(string profilerName = null)
        {
            return _wrappedTimingConfig.TimingsEnabled
                ? TelrarioMiniProfiler.StartNew(profilerName)
                : null;
        }

        /// <summary>
        /// Each callback forwarder checks the flag and then makes a null-conditional call, so with
        /// no active profiler the call is skipped.
        /// </summary>
        public void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Current?.GetShouldRequestBeAnalyzedCallback(shouldRequestBeAnalyzed);
            }
        }

        public void LeaveProtectScopeCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Current?.LeaveProtectScopeCallback();
            }
        }

        public void LeaveScopeCallback()
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Current?.LeaveScopeCallback();
            }
        }

        public void TryEnterProtectScopeCallback(bool enteredScope)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Current?.TryEnterProtectScopeCallback(enteredScope);
            }
        }

        public void TryEnterScopeCallback(bool enteredScope)
        {
            if (_wrappedTimingConfig.TimingsEnabled)
            {
                Current?.TryEnterScopeCallback(enteredScope);
            }
        }

        public IDisposable SensorCallbackTimer(RuleActionPair pair)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            // Reads the static profiler directly. The flag was checked just above, so this matches
            // what Current would return.
            var current = TelrarioMiniProfiler.Current;
            if (current == null)
            {
                return CachedNoOpDisposable;
            }

            // The timer starts its stopwatch now and, on Dispose, records into current's
            // AssessCallbackInfo keyed by pair.
            IDisposable disposable = new SensorCallbackTimer(current, pair);
            return disposable;
        }

        [NotNull]
        public IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            var current = TelrarioMiniProfiler.Current;
            if (current == null)
            {
                return CachedNoOpDisposable;
            }

            // The timer is keyed by rule id and the handler's runtime type, so every call of the
            // same handler class under one rule adds to a single entry. methodEnter must be
            // non-null for GetType to work.
            IDisposable disposable = new ProtectSensorCallbackTimer(current, ruleId, methodEnter.GetType());
            return disposable;
        }

        [NotNull]
        public IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return CachedNoOpDisposable;
            }

            var current = TelrarioMiniProfiler.Current;
            if (current == null)
            {
                return CachedNoOpDisposable;
            }

            // Uses the same keying as the method-enter overload, taking the after-event handler's
            // runtime type.
            IDisposable disposable = new ProtectSensorCallbackTimer(current, ruleId, afterEventHandler.GetType());
            return disposable;
        }

        public void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler)
        {
            if (!_wrappedTimingConfig.TimingsEnabled)
            {
                return;
            }

            var sensorOverheadData = new SensorOverheadData(profiler);
            
            // The comparison is strictly greater than. With a minimum of 10 ms, an overhead of
            // 12.5 ms logs the full diagnostic output at Info, while exactly 10 ms falls through
            // to the Debug line.
            if (sensorOverheadData.SensorOverhead > _wrappedTimingConfig.MinimumSensorOverheadMs)
            {
                // The lambda defers building the output until the logger has Info enabled.
                Logger.Info(() => profiler.GetPerformanceDiagnosticOutput(sensorOverheadData));
            }
            else
            {
                // Overhead prints with two decimals and the minimum with none, so 3.456 shows as
                // 3.46.
                Logger.Debug(() => $"Sensor Overhead: {sensorOverheadData.SensorOverhead:N2} ms is less than "
                                   + $"{_wrappedTimingConfig.MinimumSensorOverheadMs:N0} ms "
                                   +  "(performance_timings.minimum_ms from config yaml)");
            }
        }
    }
}
