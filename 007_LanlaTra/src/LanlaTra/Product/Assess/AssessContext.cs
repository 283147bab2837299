/*
 * Holds one request's assessment state in plain instance members: a trace map from the injected
 * factory, a reporting throttle, input sources keyed by origin type, and two event counters.
 * HandleRequestStart replaces all of them and turns counting on. HandleRequestEnd releases and
 * drops the trace map, zeroes the counters and turns counting off, but leaves the throttle and
 * input sources in place until the next start.
 */
namespace LanlaTra.Product.Assess
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;
    using LanlaTra.Product.Assess.Reporting;

    /// <summary>
    /// Use this to access the current trace
    /// </summary>
    public class AssessContext : IAssessContext
    {
        private readonly ITraceMapFactory _traceMapFactory;
        /// <summary>
        /// False until the first start and again after each end, so increments made outside a
        /// request are ignored.
        /// </summary>
        private bool _counterEnabled = false;

        public ITraceMap TraceMap { get; private set; }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; private set; }

        public IReportingThrottle ReportingThrottle { get; private set; }

        public int SourceEventCount { get; private set; }

        public int PropagationEventCount { get; private set; }

        public AssessContext(ITraceMapFactory traceMapFactory)
        {
            this._traceMapFactory = traceMapFactory;
        }

        public void HandleRequestStart()
        {
            this.TraceMap = this._traceMapFactory.CreateTraceMap();
            this.ReportingThrottle = new ReportingThrottle();
            this.InputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
            this.SourceEventCount = 0;
            this.PropagationEventCount = 0;
            this._counterEnabled = true;
        }

        public void HandleRequestEnd()
        {
            // Null-conditional because end may run without a prior start, when no trace map was
            // ever created.
            this.TraceMap?.ClearResources();
            this.TraceMap = null;

            this.SourceEventCount = 0;
            this.PropagationEventCount = 0;
            this._counterEnabled = false;
        }

        public void IncrementSourceEventCount()
        {
            if (this._counterEnabled)
            {
                var count = this.SourceEventCount;
                this.SourceEventCount = count + 1;
            }
        }

        public void IncrementPropagationEventCount(int add = 1)
        {
            if (this._counterEnabled)
            {
                this.PropagationEventCount += add;
            }
        }
    }
}
