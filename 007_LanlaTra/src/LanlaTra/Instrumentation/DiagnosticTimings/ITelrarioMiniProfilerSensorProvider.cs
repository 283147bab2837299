/*
 * Declares the profiler access point for sensors: reading or replacing the current profiler,
 * starting a new one, receiving scope and analysis callbacks, timing sensor callbacks, counting
 * observed events and logging the collected timings.
 */
using System;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Product.Protect.MethodEventHandlers;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface ITelrarioMiniProfilerSensorProvider
    {
        /// <summary>
        /// Current Profiler on the current thread / async task
        /// </summary>
        TelrarioMiniProfiler Current { get; set; }

        /// <summary>
        /// Start a new profiler on the current thread
        /// </summary>
        TelrarioMiniProfiler StartNew(string profilerName = null);

        void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed);
        /// <summary>
        /// Each TryEnter callback receives an enteredScope flag, and each has a matching Leave
        /// callback for the same kind of scope.
        /// </summary>
        void TryEnterAsyncLocalScopeCallback(bool enteredScope);
        void LeaveAsyncLocalScopeCallback();
        void TryEnterThreadStaticScopeCallback(bool enteredScope);
        void LeaveThreadStaticScopeCallback();
        void TryEnterProtectScopeCallback(bool enteredScope);
        void LeaveProtectScopeCallback();
        void GetWrappedTaskDelegateCallback();

        /// <summary>
        /// Each overload returns an IDisposable, so a caller can bound the timed section with a
        /// using block.
        /// </summary>
        IDisposable SensorCallbackTimer(RuleActionPair pair);
        IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter);
        IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler);

        #region Settings

        void EventsObserved(int sourceCount, int propagationCount);
        void VulnerabilitiesObserved(int count);
        void InputObserved();
        void SinkObserved();
        void AttackObserved();

        #endregion

        /// <summary>
        /// inFlightTimings defaults to false when omitted.
        /// </summary>
        void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler, bool inFlightTimings = false);
    }
}
