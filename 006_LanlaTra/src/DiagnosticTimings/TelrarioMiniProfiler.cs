/*
 * Keeps one profiler per async execution flow, built on StackExchange MiniProfiler, and hands out
 * disposable timers for sensor callbacks. The static facade forwards Current and StartNew to
 * TelrarioMiniProfilerImpl. That class stores the profiler in an AsyncLocal. Each timer factory
 * checks whether the current flow has a profiler. If it does not, the factory returns one shared
 * no-op disposable, so callers can always wrap a callback in a using block. StartNew must run in a
 * flow before timers there do real work.
 */
using LanlaTra.Actions;
using LanlaTra.Protect.MethodEventHandlers;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using StackExchange.Profiling;
using StackExchange.Profiling.Data;
using StackExchange.Profiling.Internal;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// TelrarioMiniProfiler is to track timings on the agent
    /// </summary>
    public static class TelrarioMiniProfiler
    {

        /// <summary>
        /// Reads and writes the AsyncLocal slot, so the value belongs to the current async flow and
        /// the flows started from it.
        /// </summary>
        public static TelrarioMiniProfilerImpl Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => TelrarioMiniProfilerImpl.Current;

            [MethodImpl ( MethodImplOptions.AggressiveInlining )]
            set => TelrarioMiniProfilerImpl.Current = value;
        }

        [MethodImpl ( MethodImplOptions.AggressiveInlining )]
        public static TelrarioMiniProfilerImpl StartNew(string profilerName = null)
        {
            return TelrarioMiniProfilerImpl.StartNew(profilerName);
        }

        /// <summary>
        /// This single instance is returned whenever profiling is off, so the disabled path
        /// allocates nothing per call.
        /// </summary>
        private static readonly IDisposable CachedNoOpDisposable = new NoOpDisposable();

        /// <summary>
        /// Creates a timer only when a profiler exists in this flow. Otherwise it returns the
        /// cached no-op.
        /// </summary>
        public static IDisposable SensorCallbackTimer(RuleActionPair pair)
        {
            if (TelrarioMiniProfilerImpl.Current != null)
            {
                IDisposable sensorCallbackTimer = new SensorCallbackTimer(pair);
                return sensorCallbackTimer;
            }
            return CachedNoOpDisposable;
        }

        public static IDisposable SensorCallbackTimer(string ruleId, IMethodEnter methodEnter)
        {
            if (TelrarioMiniProfilerImpl.Current != null)
            {
                // Passes the handler's runtime type, not the handler instance itself.
                IDisposable sensorCallbackTimer = new ProtectSensorCallbackTimer(ruleId, methodEnter.GetType());
                return sensorCallbackTimer;
            }
            return CachedNoOpDisposable;
        }

        public static IDisposable SensorCallbackTimer(string ruleId, IProtectAfterEventHandler afterEventHandler)
        {
            if (TelrarioMiniProfilerImpl.Current != null)
            {
                IDisposable sensorCallbackTimer = new ProtectSensorCallbackTimer(ruleId, afterEventHandler.GetType());
                return sensorCallbackTimer;
            }
            return CachedNoOpDisposable;
        }
    }

    /// <summary>
    /// Implementation of TelrarioMiniProfiler
    /// </summary>
    public class TelrarioMiniProfilerImpl : MiniProfiler
    {
        /// <summary>
        /// A value set inside an awaited child flow does not flow back to the caller, as AsyncLocal
        /// works.
        /// </summary>
        private static readonly AsyncLocal<TelrarioMiniProfilerImpl> Profiler = new AsyncLocal<TelrarioMiniProfilerImpl> ();
        /// <summary>
        /// Sensor callback timing data for this profiler instance, keyed by rule/action pair.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<RuleActionPair, SensorCallbackTimingData> AssessCallbackInfo
            = new System.Collections.Generic.Dictionary<RuleActionPair, SensorCallbackTimingData>();

        public readonly System.Collections.Generic.Dictionary<ProtectCallbackData, SensorCallbackTimingData> ProtectCallbackInfo
            = new System.Collections.Generic.Dictionary<ProtectCallbackData, SensorCallbackTimingData>();

        public TelrarioMiniProfilerImpl(string profilerName, MiniProfilerBaseOptions options)
            : base(profilerName, options)
        {
        }

        public static TelrarioMiniProfilerImpl Current
        {
            get => Profiler.Value;

            set => Profiler.Value = value;
        }

        /// <summary>
        /// Assigning to the AsyncLocal makes the new profiler current for this flow, and the same
        /// instance is returned.
        /// </summary>
        public static TelrarioMiniProfilerImpl StartNew(string profilerName = null)
        {
            // Replaces the current flow's profiler and also returns it. The name falls back to
            // "TelrarioMiniProfiler" when none is given.
            return Profiler.Value = new TelrarioMiniProfilerImpl(profilerName ?? "TelrarioMiniProfiler", DefaultOptions);
        }

        /// <summary>
        /// The new Timing takes the profiler's current Head as its parent, so it nests under the
        /// innermost open step. minSaveMs and includeChildrenWithMinSave are passed through to
        /// MiniProfiler's Timing unchanged.
        /// </summary>
        [MethodImpl ( MethodImplOptions.AggressiveInlining )]
        internal Timing StepImpl(string name, decimal? minSaveMs = null, bool? includeChildrenWithMinSave = false)
        {
            return new Timing (
                   profiler: this,
                   parent: Head,
                   name: name,
                   minSaveMs: minSaveMs,
                   includeChildrenWithMinSave: includeChildrenWithMinSave);
        }
    }
}
