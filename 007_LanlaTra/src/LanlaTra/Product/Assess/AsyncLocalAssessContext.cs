/*
 * Keeps the same per-request assessment state as the instance-field context, but in static
 * AsyncLocal slots, so every instance shares them and each logical call flow, awaited
 * continuations and child tasks included, sees the values set for its request. HandleRequestStart
 * fills every slot, and HandleRequestEnd releases the trace map's resources and nulls the trace
 * map, input sources and counters. A null counter box means counting is off: increments are
 * ignored and counts read zero. Counters are StrongBox<int> so that flows inheriting a box share
 * one integer instead of each getting a copy.
 */
namespace LanlaTra.Product.Assess
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading;

    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Reporting;

    /// <summary>
    /// Use this to access the current trace
    /// </summary>
    public class AsyncLocalAssessContext : IAssessContext
    {
        private static readonly AsyncLocal<ITraceMap> _traceMap = new AsyncLocal<ITraceMap>();
        private static readonly AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>> _inputSources = new AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>>();
        private static readonly AsyncLocal<IReportingThrottle> _reportingThrottle = new AsyncLocal<IReportingThrottle>();
        private readonly ITraceMapFactory _traceMapFactory;

        //Optimization: use StrongBox boxes instead of direct value accesses.
        private static readonly AsyncLocal<StrongBox<int>> SourceEventCounter = new AsyncLocal<StrongBox<int>>();
        private static readonly AsyncLocal<StrongBox<int>> PropagationEventCounter = new AsyncLocal<StrongBox<int>>();

        public ITraceMap TraceMap
        {
            get => _traceMap.Value;
            set => _traceMap.Value = value;
        }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources
        {
            get => _inputSources.Value;
            set => _inputSources.Value = value;
        }

        public IReportingThrottle ReportingThrottle
        {
            // Never returns null: a flow without a throttle gets a new one on first read, and
            // HandleRequestEnd leaves it in place.
            get => _reportingThrottle.Value ?? (_reportingThrottle.Value = new ReportingThrottle());
            set => _reportingThrottle.Value = value;
        }

        public AsyncLocalAssessContext(ITraceMapFactory traceMapFactory)
        {
            this._traceMapFactory = traceMapFactory;
        }

        public void HandleRequestStart()
        {
            this.TraceMap = this._traceMapFactory.CreateTraceMap();
            this.ReportingThrottle = new ReportingThrottle();
            this.InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
            // Fresh boxes for each request, so a box still held by an earlier or parent flow keeps
            // its own count.
            PropagationEventCounter.Value = new StrongBox<int>();
            SourceEventCounter.Value = new StrongBox<int>();
        }

        public void HandleRequestEnd()
        {
            this.TraceMap?.ClearResources();

            this.TraceMap = null;
            this.InputSources = null;
            PropagationEventCounter.Value = null;
            SourceEventCounter.Value = null;
        }

        /// <summary>
        /// Sets the counters to the specified values.
        ///
        /// Especially useful when Initializations need to happen after setting up new counters,
        /// such as when starting a child thread.
        /// </summary>
        public void InitializeCounters(int sourceEventCount, int propagationEventCount)
        {
            // New boxes rather than writes into the current ones, so a parent flow that shares the
            // old boxes keeps its own counts.
            SourceEventCounter.Value = new StrongBox<int>
            {
                Value = sourceEventCount
            };

            PropagationEventCounter.Value = new StrongBox<int>
            {
                Value = propagationEventCount
            };
        }

        public int SourceEventCount
        {
            get
            {
                // Read once so the null check and the returned value come from the same box.
                var val = SourceEventCounter.Value;
                return val == null ? 0 : val.Value;
            }
        }

        public void IncrementSourceEventCount()
        {
            if (SourceEventCounter.Value != null)
            {
                // The box may be shared with flows running on other threads, so the increment is
                // atomic.
                Interlocked.Increment(ref SourceEventCounter.Value.Value);
            }
        }

        public int PropagationEventCount
        {
            get
            {
                var val = PropagationEventCounter.Value;
                return val == null ? 0 : val.Value;
            }
        }

        public void IncrementPropagationEventCount(int add = 1)
        {
            if (PropagationEventCounter.Value != null)
            {
                // The add is applied as given; for example a count of 5 with add 3 becomes 8, and
                // a negative add lowers the count.
                Interlocked.Add(ref PropagationEventCounter.Value.Value, add);
            }
        }
    }
}
