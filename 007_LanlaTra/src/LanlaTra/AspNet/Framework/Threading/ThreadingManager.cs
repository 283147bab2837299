/*
 * Hands a request's analysis data from the thread that started it to another thread continuing the
 * same request. HostThread runs on the first thread and copies that thread's ThreadData, the
 * correlation id and the current profiler into a ThreadContext. It stores that context in the
 * shared IThreadContextMap under the request key. ChildThread runs later on the other thread,
 * looks that context up with the same key and installs it as the thread's data. ChildThread only
 * finds something if HostThread has already run for that key, and null keys make both methods do
 * nothing.
 */
using DalteNo.Logs;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model.Http;
using NLog;
using System.Threading;

namespace LanlaTra.AspNet.Framework.Threading
{
    /// <inheritdoc/>
    public class ThreadingManager : IThreadingManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ThreadingManager");

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IThreadContextMap _threadContextMap;
        private readonly ILoggingScopeManager _loggingScopeManager;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        public ThreadingManager(
            IThreadDataContainer threadDataContainer,
            IResponseContext responseContext,
            IThreadContextMap threadContextMap,
            ILoggingScopeManager loggingScopeManager,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _threadDataContainer = threadDataContainer;

            _threadContextMap = threadContextMap;
            _loggingScopeManager = loggingScopeManager;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
        }

        /// <summary>
        /// Stores info from the current thread into a shared data store, keyed on 'key'.
        /// Expected to be run only once per unique key.
        /// </summary>
        /// <param name="key">Unique key identifying a single HTTP request processed by IIS.</param>
        public void HostThread(object key)
        {
            if (key == null)
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            if (!threadData.ShouldThreadBeAnalyzed)
            {
                Logger.Trace(() => $"Host thread: request should NOT be analyzed.");
                // A context marked as not analyzed is stored, so a child thread clears its flag.
                _threadContextMap.AddOrReplace(key, new ThreadContext(
                    shouldRequestBeAnalyzed: false,
                    request: null,
                    requestActivity: null,
                    responseState: null,
                    assessContext: null,
                    protectContext: null,
                    correlationId: CorrelationIdContext.Current,
                    parentThreadId: Thread.CurrentThread.ManagedThreadId));
                return;
            }

            var request = threadData.Request;

            // An analyzed thread with no request stores nothing. A later ChildThread for this key
            // then finds no entry, unless one was stored earlier, and leaves its thread data as
            // is.
            if (request == null)
            {
                Logger.Trace(() => $"Host thread: request is null.");
                return;
            }

            Logger.Debug(() => $"Host thread setting up child thread. ThreadContextMap key:{key.GetHashCode()}. URL:{request.Uri}");

            var threadContext = new ThreadContext(
                shouldRequestBeAnalyzed: true,
                request: request,
                requestActivity: threadData.RequestActivity,
                responseState: threadData.ResponseState,
                assessContext: threadData.AssessContext,
                protectContext: threadData.ProtectContext,
                correlationId:CorrelationIdContext.Current,
                parentThreadId: Thread.CurrentThread.ManagedThreadId
            )
            {
                CurrentProfiler = _telrarioMiniProfilerSensorProvider.Current
            };

            // HostThread is expected to run once per key. A second call with a different context
            // replaces the stored one, and ThreadContextMap logs a warning when it does.
            _threadContextMap.AddOrReplace(key, threadContext);
        }

        /// <summary>
        /// Initializes telrario thread data for the child thread (if a child is present, which is not always the case) processing an incoming request.
        /// </summary>
        /// <param name="key">Unique key identifying a single HTTP request processed by IIS.</param>
        public void ChildThread(object key)
        {
            if (key == null)
            {
                return;
            }

            var threadContextExists = _threadContextMap.TryGetValue(key, out var threadContext);

            // No entry means HostThread has not run for this key or stored nothing for it. The
            // child thread keeps whatever thread data it already has.
            if (!threadContextExists)
            {
                Logger.Trace(() => $"Child thread: key {key.GetHashCode()} not found.");
                return;
            }

            if (threadContext == null)
            {
                Logger.Trace(() => $"Child thread: thread context is null for key:{key.GetHashCode()}.");
                return;
            }

            // Checked before the request, so a negative context with a null request clears the
            // child's flag.
            if (!threadContext.ShouldRequestBeAnalyzed)
            {
                Logger.Trace(() => $"Child thread: request should NOT be analyzed (host thread:{threadContext.ParentThreadId}).");
                // Only the flag is changed on the child's existing ThreadData; its other fields
                // stay as they were.
                _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = false;
                return;
            }

            if(threadContext.Request == null)
            {
                Logger.Trace(() => $"Child thread: thread context's request is null (host thread:{threadContext.ParentThreadId}).");
                return;
            }

            // The scope is built from the correlation id captured on the host thread, so log
            // entries from this thread carry the same id. It is registered with the logging scope
            // manager under that id at the end of the method.
            var loggingScope = LoggingContext.CreateCorrelationScopeWithId(threadContext.CorrelationId);

            // create new thread data for this thread
            Logger.Debug(() => $"Child thread inheriting analysis info from host thread:{threadContext.ParentThreadId}. ThreadContextMap key:{key.GetHashCode()}. URL:{threadContext.Request.Uri}");
            // The analyzed flag here is always true, since a context marked as not analyzed
            // returned above.
            var threadData = new ThreadData
            {
                ShouldThreadBeAnalyzed = threadContext.ShouldRequestBeAnalyzed,
                Request = threadContext.Request,
                RequestActivity = threadContext.RequestActivity,
                ResponseState = threadContext.ResponseState,
                AssessContext = threadContext.AssessContext,
                ProtectContext = threadContext.ProtectContext,
            };

            // Replaces rather than updates the child's ThreadData, so any data it held before is
            // dropped.
            _threadDataContainer.ThreadData = threadData;

            // This is the profiler HostThread read from the sensor provider, so the child uses the
            // same profiler instance that was current on the host.
            _telrarioMiniProfilerSensorProvider.Current = threadContext.CurrentProfiler;
            _loggingScopeManager.Add(threadContext.CorrelationId, loggingScope);
        }
    }
}
