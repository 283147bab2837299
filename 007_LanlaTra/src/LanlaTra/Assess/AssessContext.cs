/*
 * Holds per-request analysis state in static AsyncLocal slots, so every AssessContext instance
 * shares the same slots while each asynchronous flow sees its own values. HandleRequestStart fills
 * the slots with fresh objects and zeroed counters, code running during the request reads and
 * bumps them, and HandleRequestEnd clears the trace map and input sources. A value set in a flow
 * passes to async work started after it, but a value assigned inside a child task does not come
 * back to its parent. Objects such as the dictionary are shared by reference, so changes to their
 * contents are seen in every flow that holds them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Assess.Reporting;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTra.Assess
{
    /// <summary>
    /// We use an async local variable to maintain the trace map throughout the request processing.
    /// </summary>
    public class AssessContext : IAssessContext
    {
        private static readonly AsyncLocal<ITraceMap> _traceMap;
        /// <summary>
        /// Instance field rather than AsyncLocal, so ids are counted across all requests served by
        /// this instance; Increment returns the new value, so the first id handed out is 2.
        /// </summary>
        private long _eventId = 1;
        private static readonly AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>> _inputSources;
        private static readonly AsyncLocal<ReportingThrottle> _reportingThrottle;
        private static readonly AsyncLocal<VulnerabilityHeaderState> _vulnerabilityHeaderState;
        private readonly ILoggingExtensions _loggingExtensions;

        private static readonly AsyncLocal<int> SourceEventCount;
        private static readonly AsyncLocal<int> PropagationCount;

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

        public long GetNewEventId()
        {
            return Interlocked.Increment(ref _eventId);
        }

        public ReportingThrottle ReportingThrottle
        {
            // Creates a throttle lazily when none exists in this flow, for example before
            // HandleRequestStart, so callers never get null; TraceMap and InputSources have no
            // such fallback and read null after HandleRequestEnd.
            get => _reportingThrottle.Value ?? (_reportingThrottle.Value = new ReportingThrottle());
            set => _reportingThrottle.Value = value;
        }

        public VulnerabilityHeaderState VulnerabilityHeaderState
        {
            get => _vulnerabilityHeaderState.Value ?? (_vulnerabilityHeaderState.Value = new VulnerabilityHeaderState());
            set => _vulnerabilityHeaderState.Value = value;
        }

        public AssessContext(ILoggingExtensions loggingExtensions)
        {
            _loggingExtensions = loggingExtensions;
        }

        public void HandleRequestStart()
        {
            TraceMap = new TraceMap(_loggingExtensions);
            ReportingThrottle = new ReportingThrottle();
            SourceEventCount.Value = 0;
            VulnerabilityHeaderState = new VulnerabilityHeaderState();
            InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
            PropagationCount.Value = 0;
        }

        public void HandleRequestEnd()
        {
            // Throttle and header state are left in place here; the next HandleRequestStart
            // replaces them.
            TraceMap = null;
            SourceEventCount.Value = 0;
            InputSources = null;
            PropagationCount.Value = 0;
        }

        public int GetSourceEventCount()
        {
            return SourceEventCount.Value;
        }
        
        public void IncrementSourceEventCount()
        {
            // Reads and writes the slot for the current flow, so an increment made inside a child
            // task is not seen by the parent.
            SourceEventCount.Value++;
        }

        public int PropagationEventCount
        {
            get => PropagationCount.Value;
            set => PropagationCount.Value = value;
        }
        
        static AssessContext()
        {
            _traceMap = new AsyncLocal<ITraceMap>();
            _reportingThrottle = new AsyncLocal<ReportingThrottle>();
            _vulnerabilityHeaderState = new AsyncLocal<VulnerabilityHeaderState>();
            SourceEventCount = new AsyncLocal<int>();
            PropagationCount = new AsyncLocal<int>();
            _inputSources = new AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>>();
        }
    }
}
