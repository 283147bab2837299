/*
 * Keeps per-request assess state in static AsyncLocal slots, so the values follow the current
 * async flow rather than the object, and every instance reads and writes the same slots.
 * HandleRequestStart fills the slots, and HandleRequestEnd empties the trace map, input sources
 * and counters. The throttle slot is not cleared there, and its getter creates a throttle on
 * demand. Counting happens only while a counter box is present.
 */
using System.Collections.Concurrent;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Product.Assess.Reporting;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanlaTra.Product.Assess
{
    public class AsyncLocalAssessContext : IAssessContext
    {
        private static readonly AsyncLocal<ITraceMap> _traceMap;
        public ITraceMap TraceMap { get => _traceMap.Value; set => _traceMap.Value = value; }

        private static readonly AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>> _inputSources;
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources
        {
            get => _inputSources.Value;
            set => _inputSources.Value = value;
        }

        private static readonly AsyncLocal<IReportingThrottle> _reportingThrottle;
        public IReportingThrottle ReportingThrottle
        {
            // Lazy creation: reading before any start still returns a throttle, and that throttle
            // is stored in the current flow.
            get => _reportingThrottle.Value ?? (_reportingThrottle.Value = new ReportingThrottle());
            set => _reportingThrottle.Value = value;
        }

        private readonly ITraceMapFactory _traceMapFactory;

        static AsyncLocalAssessContext()
        {
            _traceMap = new AsyncLocal<ITraceMap>();
            _inputSources = new AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>>();
            _reportingThrottle = new AsyncLocal<IReportingThrottle>();
        }

        public AsyncLocalAssessContext(ITraceMapFactory traceMapFactory)
        {
            _traceMapFactory = traceMapFactory;
        }

        public void HandleRequestStart()
        {
            TraceMap = _traceMapFactory.CreateTraceMap();
            ReportingThrottle = new ReportingThrottle();
            InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
            // The counters sit in StrongBox objects so that child async flows, which inherit the
            // same box reference, add to the count the parent reads. Setting the AsyncLocal value
            // in a child would not flow back.
            SourceEventCounter.Value = new StrongBox<int>();
            PropagationEventCounter.Value = new StrongBox<int>();
        }

        public void HandleRequestEnd()
        {
            TraceMap?.ClearResources();
            TraceMap = null;

            InputSources = null;
            SourceEventCounter.Value = null;
            PropagationEventCounter.Value = null;
        }

        private static readonly AsyncLocal<StrongBox<int>> SourceEventCounter = new AsyncLocal<StrongBox<int>>();
        private static readonly AsyncLocal<StrongBox<int>> PropagationEventCounter = new AsyncLocal<StrongBox<int>>();

        /// <summary>
        /// Seeds both counters with given values; for example, (3, 5) followed by one
        /// IncrementSourceEventCount gives a SourceEventCount of 4.
        /// </summary>
        public void InitializeCounters(int sourceEventCount, int propagationEventCount)
        {
            SourceEventCounter.Value = new StrongBox<int> { Value = sourceEventCount };
            PropagationEventCounter.Value = new StrongBox<int> { Value = propagationEventCount };
        }

        public int SourceEventCount => SourceEventCounter.Value?.Value ?? 0;

        public void IncrementSourceEventCount()
        {
            if (SourceEventCounter.Value != null)
            {
                // Interlocked is used because several flows can share one box. With no box, as
                // before a start or after an end, the call does nothing and the count reads 0.
                Interlocked.Increment(ref SourceEventCounter.Value.Value);
            }
        }

        public int PropagationEventCount => PropagationEventCounter.Value?.Value ?? 0;

        public void IncrementPropagationEventCount(int add = 1)
        {
            if (PropagationEventCounter.Value != null)
            {
                Interlocked.Add(ref PropagationEventCounter.Value.Value, add);
            }
        }

    }
}
