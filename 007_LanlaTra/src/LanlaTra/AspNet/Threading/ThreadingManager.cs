namespace LanlaTra.AspNet.Threading
{
    using System.Collections.Concurrent;
    using System.Threading;
    using DalteNo.Logs;
    using DalteNo.Logs.Loggers.Debugging;
    using global::LanlaTra.AspNet.Model.Http;
    using global::LanlaTra.Instrumentation.DiagnosticTimings;
    using global::LanlaTra.Model.Http;
    using global::LanlaTra.Product.Assess;
    using global::LanlaTra.Utilities;

    // Note that we are a singleton because we have state
    public class ThreadingManager : IThreadingManager
    {
        private readonly IAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        private readonly IResponseContext _responseContext;
        private readonly IThreadContextMap _threadContextMap;
        private readonly ILoggingScopeManager _loggingScopeManager;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        /// <summary>
        /// This logger is only for debugging purposes
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ThreadingManager");

        public ThreadingManager(
            IAssessContext assessContext,
            IRequestContext requestContext,
            IResponseContext responseContext,
            IThreadContextMap threadContextMap,
            ILoggingScopeManager loggingScopeManager,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            this._assessContext = assessContext;
            this._requestContext = requestContext;
            this._responseContext = responseContext;
            this._threadContextMap = threadContextMap;
            _loggingScopeManager = loggingScopeManager;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
        }

        /// <summary>
        /// Called by threadPrefix method immediately after instantiating a new request context,
        /// this method creates and stores a new ThreadContext object based upon the host thread.
        /// </summary>
        /// <param name="key">The key that will be used to find this request in the ConditionalWeakTable</param>
        public void HostThread(object key)
        {
            if (key == null)
            {
                return;
            }

            // Only analyzed requests are handed to other threads; otherwise a placeholder marked as
            // not analyzed is stored so child threads clear their analysis flag.
            bool shouldRequestBeAnalyzed = this._requestContext.ShouldRequestBeAnalyzed;

            if (!shouldRequestBeAnalyzed)
            {
                Logger.Trace(() => $"Host thread: request should NOT be analyzed.");

                this._threadContextMap.AddOrReplace(key, new ThreadContext(
                    false,
                    this._requestContext.Current,
                    null,
                    null,
                    null,
                    this._responseContext.State,
                    CorrelationIdContext.Current,
                    System.Threading.Thread.CurrentThread.ManagedThreadId));

                return;
            }

            var request = this._requestContext.Current;

            if (request == null)
            {
                Logger.Trace(() => $"Host thread: request is null.");

                return;
            }

            int parentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

            Logger.Debug(() => $"Host thread setting up child thread. ThreadContextMap key:{key.GetHashCode()}. URL:{request.Uri}");

            // The snapshot takes the host thread's live objects, so child threads write into the
            // same trace map, input sources and throttle. The correlation id is captured here so
            // log scopes on child threads match the host.
            var newThreadContext = new ThreadContext(
                true,
                request,
                this._assessContext?.TraceMap,
                this._assessContext?.InputSources,
                this._assessContext?.ReportingThrottle,
                this._responseContext.State,
                CorrelationIdContext.Current,
                parentThreadId);

            this._threadContextMap.AddOrReplace(key, newThreadContext);
        }

        /// <summary>
        /// Called by pool methods immediately after instantiating a new request context,
        /// this method references a pre-existing ThreadContext object and preserved information
        /// from the originating (host) thread.
        /// </summary>
        /// <param name="key">The key that will be used to find this request in the ConditionalWeakTable</param>
        public void ChildThread(object key)
        {
            if (key == null)
            {
                return;
            }

            bool found =
                this._threadContextMap.TryGetValue(key, out ThreadContext threadContext);

            if (!found)
            {
                Logger.Trace(() => $"Child thread: key {key.GetHashCode()} not found.");

                return;
            }

            if (threadContext == null)
            {
                Logger.Trace(() => $"Child thread: thread context is null for key:{key.GetHashCode()}.");

                return;
            }

            // A null Request marks the placeholder stored for a request that was decided not to be
            // analyzed.
            if (threadContext.Request == null)
            {
                Logger.Trace(() => $"Child thread: thread context's request is null (host thread:{threadContext.ParentThreadId}).");
            
                return;
            }
            else if (!threadContext.ShouldRequestBeAnalyzed)
            {
                Logger.Trace(() => $"Child thread: request should NOT be analyzed (host thread:{threadContext.ParentThreadId}).");
                
                // The thread-local flag is set to false only here; the other early returns leave
                // this thread's contexts untouched.
                this._requestContext.ShouldRequestBeAnalyzed = false;
                
                return;
            }

            // The scope is created before the contexts are switched and is registered with the
            // correlation id at the end, so logs from this thread join the host request's
            // correlation.
            var correlationScope = LoggingContext.CreateCorrelationScopeWithId(threadContext.CorrelationId);

            Logger.Debug(() => $"Child thread inheriting analysis info from host thread:{threadContext.ParentThreadId}. ThreadContextMap key:{key.GetHashCode()}. URL:{threadContext.Request.Uri}");

            this._requestContext.ShouldRequestBeAnalyzed = true;
            this._requestContext.SetCurrent(threadContext.Request);
            
            // CurrentProfiler is whatever was set after the snapshot was built; it may be null if
            // nothing assigned it.
            this._telrarioMiniProfilerSensorProvider.Current = threadContext.CurrentProfiler;

            this._responseContext.State = threadContext.ResponseState;

            this._assessContext.TraceMap = threadContext.AssessTraceMap;
            this._assessContext.InputSources = threadContext.InputSources;
            this._assessContext.ReportingThrottle = threadContext.ReportingThrottle;

            _loggingScopeManager.Add(threadContext.CorrelationId, correlationScope);
        }
    }
}
