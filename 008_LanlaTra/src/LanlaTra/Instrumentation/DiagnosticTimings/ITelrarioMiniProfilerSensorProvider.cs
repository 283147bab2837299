/*
 * Contract connecting instrumentation callbacks to a TelrarioMiniProfiler, either the one in
 * Current or one made by StartNew. Enter callbacks for the async-local, thread-static and protect
 * scopes take whether the scope was entered, and each has a matching leave callback. Counting
 * hooks record events, vulnerabilities, inputs, sinks and attacks.
 */
using System;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Web;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface ITelrarioMiniProfilerSensorProvider
    {
        public TelrarioMiniProfiler Current { get; set; }

        TelrarioMiniProfiler StartNew(string profilerName = null);

        void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed);

        void TryEnterAsyncLocalScopeCallback(bool enteredScope);

        void LeaveAsyncLocalScopeCallback();

        void TryEnterThreadStaticScopeCallback(bool enteredScope);

        void LeaveThreadStaticScopeCallback();

        void TryEnterProtectScopeCallback(bool enteredScope);

        void LeaveProtectScopeCallback();

        void GetWrappedTaskDelegateCallback();

        /// <summary>
        /// Each overload returns an IDisposable scoped around one sensor callback, keyed by a
        /// rule-action pair, a method enter, or a protect after-event handler.
        /// </summary>
        IDisposable SensorCallbackTimer(RuleActionPair pair);

        IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter);

        IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler);

        void EventsObserved(int sourceCount, int propagationCount);

        void VulnerabilitiesObserved(int count);

        void InputObserved();

        void SinkObserved();

        void AttackObserved();

        void LogPerformanceDiagnostics(TelrarioMiniProfiler profiler, bool inFlightTimings = false);
    }
}
