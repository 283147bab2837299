/*
 * A MiniProfiler subclass tied to the current async flow that, besides normal timings, holds plain
 * counters and two timing dictionaries for the instrumentation's scope callbacks, rule/action
 * triggers and observed sources, propagations, vulnerabilities, inputs, sinks and attacks.
 * StartNew builds a profiler and stores it in an AsyncLocal, so Current returns it inside that
 * logical call context and the tasks it starts. Instrumentation code then calls the callback
 * methods on that instance to bump its counters. Updates use plain ++ or assignment and
 * non-concurrent Dictionary instances, with no locking in this class.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using LanlaTra.Instrumentation.Actions;
using StackExchange.Profiling;
using StackExchange.Profiling.Internal;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Deriving from MiniProfiler supplies the timing tree and Head that StepImpl attaches new
    /// steps to.
    /// </summary>
    public class TelrarioMiniProfiler : MiniProfiler
    {
        /// <summary>
        /// Max amount of time(analysis + sending) a single rule&action trigger entails.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<RuleActionPair, SensorCallbackTimingData> AssessCallbackInfo 
            = new System.Collections.Generic.Dictionary<RuleActionPair, SensorCallbackTimingData>();
        /// <summary>
        /// Keyed by ProtectCallbackData rather than RuleActionPair, but stores the same
        /// SensorCallbackTimingData as AssessCallbackInfo.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<ProtectCallbackData, SensorCallbackTimingData> ProtectCallbackInfo
            = new System.Collections.Generic.Dictionary<ProtectCallbackData, SensorCallbackTimingData>();

        /// <summary>
        /// Passes name and options straight to the base; the counters start at zero and both
        /// dictionaries start empty.
        /// </summary>
        public TelrarioMiniProfiler(string profilerName, MiniProfilerBaseOptions options)
            : base(profilerName, options)
        { }

        /// <summary>
        /// The new modifier hides MiniProfiler.Current, so code that reads the base property does
        /// not get this AsyncLocal value; assigning null clears it for the current flow only.
        /// </summary>
        public static new TelrarioMiniProfiler Current { 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => Profiler.Value; 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => Profiler.Value = value; 
        }

        /// <summary>
        /// An AsyncLocal value flows into awaited continuations and child tasks, but a value set
        /// inside an awaited async method is not seen by its caller once that method returns.
        /// </summary>
        private static readonly AsyncLocal<TelrarioMiniProfiler> Profiler  = new AsyncLocal<TelrarioMiniProfiler>();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public new static TelrarioMiniProfiler StartNew(string profilerName = null)
        {
            // A null name falls back to "TelrarioMiniProfiler"; the assignment expression both
            // stores and returns the new instance, replacing any profiler already held for this
            // flow.
            return Profiler.Value = new TelrarioMiniProfiler(profilerName ?? nameof(TelrarioMiniProfiler), DefaultOptions);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Timing StepImpl(string name, decimal? minSaveMs = null, bool? includeChildrenWithMinSave = false)
        {
            // Passing Head as the parent nests the new Timing under the step currently open on
            // this profiler; includeChildrenWithMinSave defaults to false rather than null.
            return new Timing(this, Head, name, minSaveMs, includeChildrenWithMinSave);
        }

        #region Instrumentation Profiling
        // Instrumentation profiling

        // ScopeCallbacks

        public ulong GetShouldRequestBeAnalyzedCallbackCounterTrue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        /// <summary>
        /// Each True/False pair splits calls by their bool argument, so the two counters together
        /// equal the number of callback calls.
        /// </summary>
        public ulong GetShouldRequestBeAnalyzedCallbackCounterFalse { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        public ulong TryEnterAsyncLocalScopeCallbackCounterTrue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        public ulong TryEnterAsyncLocalScopeCallbackCounterFalse { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        /// <summary>
        /// Leave counters have no split; comparing them with the matching TryEnter...True counter
        /// shows how many entered scopes were left.
        /// </summary>
        public ulong LeaveAsyncLocalScopeCallbackCounter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        public ulong TryEnterThreadStaticScopeCallbackCounterTrue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        public ulong TryEnterThreadStaticScopeCallbackCounterFalse { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        public ulong LeaveThreadStaticScopeCallbackCounter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        public ulong TryEnterProtectScopeCallbackCounterTrue { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        public ulong TryEnterProtectScopeCallbackCounterFalse { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }
        public ulong LeaveProtectScopeCallbackCounter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        public ulong GetWrappedTaskDelegateCallbackCounter { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Counts sources observed.
        /// </summary>
        public int SourceCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Counts propagations observed.
        /// </summary>
        public int PropagationCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Count vulnerabilities observed.
        /// </summary>
        public int VulnerabilityCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Counts Instrumentation Inputs
        /// </summary>
        public int InputCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Counts Instrumentation Sinks
        /// </summary>
        public int SinkCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Counts Instrumentation Attack steps
        /// </summary>
        public int AttackCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get; private set; }

        /// <summary>
        /// Exactly one counter grows per call, for example true, true, false leaves CounterTrue at
        /// 2 and CounterFalse at 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void GetShouldRequestBeAnalyzedCallback(bool shouldRequestBeAnalyzed)
        {
            if (shouldRequestBeAnalyzed)
            {
                GetShouldRequestBeAnalyzedCallbackCounterTrue++;
            }
            else
            {
                GetShouldRequestBeAnalyzedCallbackCounterFalse++;
            }
        }


        /// <summary>
        /// Same true/false counting as GetShouldRequestBeAnalyzedCallback, for the AsyncLocal
        /// scope.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void TryEnterAsyncLocalScopeCallback(bool enteredScope)
        {
            if (enteredScope)
            {
                TryEnterAsyncLocalScopeCallbackCounterTrue++;
            }
            else
            {
                TryEnterAsyncLocalScopeCallbackCounterFalse++;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void LeaveAsyncLocalScopeCallback()
        {
            LeaveAsyncLocalScopeCallbackCounter++;
        }

        /// <summary>
        /// Same true/false counting, for the thread-static scope.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void TryEnterThreadStaticScopeCallback(bool enteredScope)
        {
            if (enteredScope)
            {
                TryEnterThreadStaticScopeCallbackCounterTrue++;
            }
            else
            {
                TryEnterThreadStaticScopeCallbackCounterFalse++;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void LeaveThreadStaticScopeCallback()
        {
            LeaveThreadStaticScopeCallbackCounter++;
        }

        /// <summary>
        /// Same true/false counting, for the protect scope.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void TryEnterProtectScopeCallback(bool enteredScope)
        {
            if (enteredScope)
            {
                TryEnterProtectScopeCallbackCounterTrue++;
            }
            else
            {
                TryEnterProtectScopeCallbackCounterFalse++;
            }
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void LeaveProtectScopeCallback()
        {
            LeaveProtectScopeCallbackCounter++;
        }
        
        /// <summary>
        /// Counts calls only; the delegate itself is not seen here.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void GetWrappedTaskDelegateCallback()
        {
            GetWrappedTaskDelegateCallbackCounter++;
        }

        /// <summary>
        /// Overwrites rather than adds, so calls with (5, 2) and then (3, 1) leave SourceCount 3
        /// and PropagationCount 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void EventsObserved(int sourceCount, int propagationCount)
        {
            SourceCount = sourceCount;
            PropagationCount = propagationCount;
        }

        /// <summary>
        /// Unlike EventsObserved this accumulates, and it is public while the other recorders are
        /// internal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void VulnerabilitiesObserved(int count)
        {
            // Calls with 2 and then 3 give 5; a negative count lowers the total.
            VulnerabilityCount += count;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void InputObserved()
        {
            // One increment per observed input.
            InputCount++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void SinkObserved()
        {
            // One increment per observed sink.
            SinkCount++;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void AttackObserved()
        {
            // One increment per observed attack step.
            AttackCount++;
        }
        #endregion Instrumentation profiling
    }


}
