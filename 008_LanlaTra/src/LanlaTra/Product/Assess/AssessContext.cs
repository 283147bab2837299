/*
 * Holds per-request assess state in plain instance fields. HandleRequestStart builds a fresh trace
 * map, reporting throttle and input-source dictionary and turns counting on. HandleRequestEnd
 * releases the trace map and turns counting off. The two increment methods change the counts only
 * between those calls, so events before the first start or after an end are not counted.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Product.Assess.Reporting;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess
{
    public class AssessContext : IAssessContext
    {
        private readonly ITraceMapFactory _traceMapFactory;
        public ITraceMap TraceMap { get; private set; }
        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; private set; }
        public IReportingThrottle ReportingThrottle { get; private set; }
        public int SourceEventCount { get; private set; }
        public int PropagationEventCount { get; private set; }
        /// <summary>
        /// Set only by the request start and end handlers; it gates both increment methods.
        /// </summary>
        private bool _counterEnabled;

        public AssessContext(ITraceMapFactory traceMapFactory)
        {
            _traceMapFactory = traceMapFactory;
        }

        public void HandleRequestStart()
        {
            TraceMap = _traceMapFactory.CreateTraceMap();
            ReportingThrottle = new ReportingThrottle();
            InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();

            SourceEventCount = 0;
            _counterEnabled = true;
            PropagationEventCount = 0;
        }

        public void HandleRequestEnd()
        {
            TraceMap?.ClearResources();
            TraceMap = null;

            // ReportingThrottle and InputSources are left in place here; the next
            // HandleRequestStart replaces them.
            SourceEventCount = 0;
            _counterEnabled = false;
            PropagationEventCount = 0;
        }

        public void IncrementSourceEventCount()
        {
            if (_counterEnabled)
            {
                SourceEventCount++;
            }
        }

        public void IncrementPropagationEventCount(int add = 1)
        {
            if (_counterEnabled)
            {
                PropagationEventCount += add;
            }
        }
    }
}
