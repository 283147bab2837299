using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Product.Assess.Reporting;

namespace LanlaTra.Product.Assess
{
    /// <summary>
    /// Container to define the data recorded for each request.
    /// </summary>
    public class AssessContext : IAssessContext
    {
        /// <summary>
        /// These properties are valid only between HandleRequestStart and HandleRequestEnd. After
        /// the end TraceMap is null.
        /// </summary>
        public ITraceMap TraceMap { get; private set; }
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; private set; }
        public IReportingThrottle ReportingThrottle { get; private set; }
        public int SourceEventCount { get; private set; }
        public int PropagationEventCount { get; private set; }

        private readonly ITraceMapFactory _traceMapFactory;
        /// <summary>
        /// Increments are ignored outside a request, so counting before the start or after the end
        /// leaves the counts at 0.
        /// </summary>
        private bool _counterEnabled;

        public AssessContext(ITraceMapFactory traceMapFactory)
        {
            _traceMapFactory = traceMapFactory;
        }

        /// <summary>
        /// Sets or resets all AssessContext properties that must be populated for a given request
        /// </summary>
        public void HandleRequestStart()
        {
            // Every request gets new instances, so nothing carries over from the previous request
            // handled by this context.
            TraceMap = _traceMapFactory.CreateTraceMap();
            InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
            ReportingThrottle = new ReportingThrottle();
            _counterEnabled = true;
            PropagationEventCount = 0;
            SourceEventCount = 0;
        }

        /// <summary>
        /// Releases the trace map and zeroes out the event counters after a request has finished
        /// </summary>
        public void HandleRequestEnd()
        {
            // Safe to call before any start, because the null-conditional skips clearing when no
            // trace map exists.
            TraceMap?.ClearResources();
            TraceMap = null;
            _counterEnabled = false;
            PropagationEventCount = 0;
            SourceEventCount = 0;
        }

        /// <summary>
        /// A plain read and write, not atomic. Concurrent calls can lose increments.
        /// </summary>
        public void IncrementSourceEventCount()
        {
            if (_counterEnabled)
            {
                var sourceCount = SourceEventCount;
                SourceEventCount = sourceCount + 1;
            }
        }

        /// <summary>
        /// Adds any amount, negatives included. With the default of 1 it counts one propagation
        /// event.
        /// </summary>
        public void IncrementPropagationEventCount(int add = 1)
        {
            if (_counterEnabled)
            {
                PropagationEventCount += add;
            }
        }
    }
}
