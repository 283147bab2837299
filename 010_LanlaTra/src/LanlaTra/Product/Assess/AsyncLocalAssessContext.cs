using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Product.Assess
{
    /// <summary>
    /// All per-request state lives in static AsyncLocal slots, so every instance shares it and each
    /// async flow sees its own copy.
    /// </summary>
    public class AsyncLocalAssessContext : IAssessContext
    {
        private static readonly AsyncLocal<ITraceMap> _traceMap = new AsyncLocal<ITraceMap>();
        private static readonly AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>> _inputSources = new AsyncLocal<ConcurrentDictionary<InputOriginSourceType, List<string>>>();
        private static readonly AsyncLocal<IReportingThrottle> _reportingThrottle = new AsyncLocal<IReportingThrottle>();
        private readonly ITraceMapFactory _traceMapFactory;

        // The following counters determine whether their respective event type has reached its limit as set in AgentOptions.
        // Upon assessing and generating the event, the counter will be incremented.
        // Note, the counter only hits its limit when the flag (defined in AgentOptions) is set to false.
        private static readonly AsyncLocal<StrongBox<int>> SourceEventCounter = new AsyncLocal<StrongBox<int>>();
        private static readonly AsyncLocal<StrongBox<int>> PropagationEventCounter = new AsyncLocal<StrongBox<int>>();

        public ITraceMap TraceMap { get => _traceMap.Value; set => _traceMap.Value = value; }
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get => _inputSources.Value; set => _inputSources.Value = value; }
        /// <summary>
        /// Lazily creates a throttle when none has been set, so this getter never returns null.
        /// </summary>
        public IReportingThrottle ReportingThrottle { get => _reportingThrottle.Value ?? (_reportingThrottle.Value = new ReportingThrottle()); set => _reportingThrottle.Value = value; }

        public AsyncLocalAssessContext(ITraceMapFactory traceMapFactory)
        {
            _traceMapFactory = traceMapFactory;
        }

        /// <summary>
        /// This method is guaranteed to be called exactly once before each request, even for asynchronous requests that
        /// keep running after the HTTP response has completed.
        /// </summary>
        public void HandleRequestStart()
        {
            // Fresh objects are assigned rather than reset, so flows still holding the previous
            // request's instances keep them untouched.
            TraceMap = _traceMapFactory.CreateTraceMap();
            ReportingThrottle = new ReportingThrottle();

            _inputSources.Value = new ConcurrentDictionary<InputOriginSourceType, List<string>>();

            PropagationEventCounter.Value = new StrongBox<int>();
            SourceEventCounter.Value = new StrongBox<int>();
        }

        /// <summary>
        /// This method is guaranteed to be called exactly once after each request, even for asynchronous requests that
        /// keep running after the HTTP response has completed.
        /// </summary>
        public void HandleRequestEnd()
        {
            // Read into a local once so the null check and the ClearResources call see the same
            // map.
            var storedTraceMap = TraceMap;
            if (storedTraceMap != null)
            {
                storedTraceMap.ClearResources();
            }

            TraceMap = null;

            // The throttle is left in place; its getter would create a new one on next access
            // anyway.
            _inputSources.Value = null;

            SourceEventCounter.Value = null;
            PropagationEventCounter.Value = null;
        }

        public void InitializeCounters(int sourceEventCount, int propagationEventCount)
        {
            // Replaces the boxes rather than setting their values, detaching this flow from counts
            // shared with its parent.
            SourceEventCounter.Value = new StrongBox<int>() { Value = sourceEventCount };
            PropagationEventCounter.Value = new StrongBox<int>() { Value = propagationEventCount };
        }

        /// <summary>
        /// Outside a request the counter is null, so the count reads as 0.
        /// </summary>
        public int SourceEventCount => SourceEventCounter.Value?.Value ?? 0;

        public void IncrementSourceEventCount()
        {
            // Increments outside a request are dropped silently.
            if (SourceEventCounter.Value != null)
            {
                // Interlocked because parallel child flows may share the same box.
                Interlocked.Increment(ref SourceEventCounter.Value.Value);
            }
        }

        public int PropagationEventCount => PropagationEventCounter.Value?.Value ?? 0;

        public void IncrementPropagationEventCount(int add = 1)
        {
            if (PropagationEventCounter.Value != null)
            {
                // A negative add lowers the count; no range check is made.
                Interlocked.Add(ref PropagationEventCounter.Value.Value, add);
            }
        }
    }
}
