/*
 * Keeps one profiler per async flow in an AsyncLocal slot, and lets startup code read and replace
 * the same slot through a forwarding class. StartNew builds a profiler with the library's default
 * options and stores it in that slot, so later Current reads in the same flow return it. The
 * profiler counts yes/no outcomes of scope and analysis callbacks and holds two lookup tables of
 * sensor callback timing data. StepImpl opens a nested timing under the profiler's current Head.
 */
using StackExchange.Profiling;
using StackExchange.Profiling.Internal;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// Forwards to TelrarioMiniProfiler so that startup code shares the same per-flow slot.
    /// </summary>
    public static class StartupTelrarioMiniProfiler
    {
        /// <summary>
        /// Reading and writing here go to the same AsyncLocal slot as TelrarioMiniProfiler.Current,
        /// so a profiler set during startup is visible there too.
        /// </summary>
        public static TelrarioMiniProfiler Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => TelrarioMiniProfiler.Current;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => TelrarioMiniProfiler.Current = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TelrarioMiniProfiler StartNew(string profilerName = null)
            => TelrarioMiniProfiler.StartNew(profilerName);
    }

    public class TelrarioMiniProfiler : MiniProfiler
    {
        public static TelrarioMiniProfiler Current
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Profiler.Value = value;
            [MethodImpl(MethodImplOptions.AggressiveInlining)] get => Profiler.Value;
        }

        /// <summary>
        /// AsyncLocal values flow into async work started after the set, but a value set inside an
        /// awaited method does not flow back to its caller.
        /// </summary>
        private readonly static AsyncLocal<TelrarioMiniProfiler> Profiler = new AsyncLocal<TelrarioMiniProfiler>();

        /// <summary>
        /// Overwrites whatever profiler the current flow held. A null name falls back to
        /// "TelrarioMiniProfiler".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TelrarioMiniProfiler StartNew(string profilerName = null)
            => Profiler.Value = new TelrarioMiniProfiler(profilerName ?? nameof(TelrarioMiniProfiler), DefaultOptions);

        public TelrarioMiniProfiler(string profilerName, MiniProfilerBaseOptions options)
            : base(profilerName, options)
        { }

        /// <summary>
        /// The timing is created with Head as its parent, so it nests under whichever step is
        /// currently open. includeChildrenWithMinSave defaults to false here, not null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Timing StepImpl(string name, decimal? minSaveMs = null, bool? includeChildrenWithMinSave = false)
            => new Timing(this, Head, name, minSaveMs, includeChildrenWithMinSave);

        /// <summary>
        /// Each True/False pair splits calls to one callback by its boolean outcome, so a pair's
        /// sum is that callback's total call count.
        /// </summary>
        public ulong GetShouldRequestBeAnalyzedCallbackCounterTrue { get; private set; }
        public ulong GetShouldRequestBeAnalyzedCallbackCounterFalse { get; private set; }
        public ulong TryEnterScopeCallbackCounterTrue { get; private set; }
        public ulong TryEnterScopeCallbackCounterFalse { get; private set; }
        public ulong TryEnterProtectScopeCallbackCounterTrue { get; private set; }
        public ulong TryEnterProtectScopeCallbackCounterFalse { get; private set; }
        /// <summary>
        /// The two leave counters have no outcome split because their callbacks take no argument.
        /// </summary>
        public ulong LeaveScopeCallbackCounter { get; private set; }
        public ulong LeaveProtectScopeCallbackCounter { get; private set; }

        /// <summary>
        /// Keyed by rule/action pair, one timing entry per distinct pair.
        /// </summary>
        public readonly Dictionary<Actions.RuleActionPair, SensorCallbackTimingData> AssessCallbackInfo
            = new Dictionary<Actions.RuleActionPair, SensorCallbackTimingData>();
        /// <summary>
        /// Counterpart of AssessCallbackInfo, keyed by protect callback data.
        /// </summary>
        public readonly Dictionary<ProtectCallbackData, SensorCallbackTimingData> ProtectCallbackInfo
            = new Dictionary<ProtectCallbackData, SensorCallbackTimingData>();


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed)
        {
            if (shouldRequestBeAnalyzed) GetShouldRequestBeAnalyzedCallbackCounterTrue++;
            else GetShouldRequestBeAnalyzedCallbackCounterFalse++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void TryEnterScopeCallback(bool enteredScope)
        {
            if (enteredScope) TryEnterScopeCallbackCounterTrue++;
            else TryEnterScopeCallbackCounterFalse++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void TryEnterProtectScopeCallback(bool enteredScope)
        {
            if (enteredScope) TryEnterProtectScopeCallbackCounterTrue++;
            else TryEnterProtectScopeCallbackCounterFalse++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void LeaveScopeCallback()
            => LeaveScopeCallbackCounter++;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void LeaveProtectScopeCallback()
            => LeaveProtectScopeCallbackCounter++;

    }
}
