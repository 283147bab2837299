/*
 * Holds one request's analysis state under a request key in the thread context map, so a thread
 * picking up the request can restore its request, response state, assess members and profiler. The
 * request data manager and threading manager build these contexts.
 */
namespace LanlaTra.AspNet.Threading
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using DalteNo.Logs;
    using global::LanlaTra.Model.Http;
    using global::LanlaTra.AspNet.Model.Http;
    using global::LanlaTra.Product.Assess;
    using global::LanlaTra.Product.Assess.Reporting;
    using global::DalteNo.TeamServerMessages.Finding.Event;
    using global::LanlaTra.Instrumentation.DiagnosticTimings;

    public class ThreadContext
    {
        public ThreadContext(
            bool                                                                  shouldRequestBeAnalyzed,
            RequestData                                                           request,
            ITraceMap                                                             assessTraceMap,
            ConcurrentDictionary<InputOriginSourceType, List<string>>             inputSources,
            ReportingThrottle                                                     reportingThrottle,
            ResponseState                                                         responseState,
            CorrelationId                                                         correlationId,
            int                                                                   parentThreadId)
        {
            this.ParentThreadId                 = parentThreadId;
            this.ShouldRequestBeAnalyzed        = shouldRequestBeAnalyzed;
            this.Request                        = request;
            this.AssessTraceMap                 = assessTraceMap;
            this.InputSources                   = inputSources;
            this.ReportingThrottle              = reportingThrottle;
            this.ResponseState                  = responseState;
            this.CorrelationId                  = correlationId;
        }

        /// <summary>
        /// Managed id of the thread that built this context; the request data manager compares it
        /// with the current thread to spot reuse on another thread.
        /// </summary>
        public int ParentThreadId { get; }

        public bool ShouldRequestBeAnalyzed { get; }

        public RequestData Request { get; }

        /// <summary>
        /// Null, like the input sources and throttle, in every not-analyzed context and when built
        /// with assess disabled; otherwise each restoring thread gets the same instances.
        /// </summary>
        public ITraceMap AssessTraceMap { get; }

        public ConcurrentDictionary<InputOriginSourceType, List<string>> InputSources { get; }

        public ReportingThrottle ReportingThrottle { get; }

        public ResponseState ResponseState { get; }

        public TelrarioMiniProfiler CurrentProfiler { get; set; }

        /// <summary>
        /// The host thread captures the current id, and child threads open their logging
        /// correlation scope with it.
        /// </summary>
        public CorrelationId CorrelationId { get; }

    }
}
