using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using NLog;
using System;
using System.Threading;

namespace LanlaTra.AspNet.Framework
{
    /// <summary>
    /// Owns the per-request thread data: decides once per key whether a request is analyzed, stores
    /// the resulting context in the thread context map, and copies it into the current thread's
    /// data. Dispose must be called to detach from configuration change events.
    /// </summary>
    public class RequestDataManager : IRequestDataManager, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("RequestDataManager");

        private readonly IConfiguration _configuration;

        private readonly IRequestAnalysisDecider _requestAnalysisDecider;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IRequestDataFactory _requestDataFactory;
        private readonly IThreadContextMap _threadContextMap;
        private readonly ITraceMapFactory _traceMapFactory;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        private bool _isAssessEnabled;
        private bool _isProtectEnabled;

        public RequestDataManager(
            IConfiguration configuration,
            IRequestAnalysisDecider requestAnalysisDecider,
            IThreadDataContainer threadDataContainer,
            IRequestDataFactory requestDataFactory,
            IThreadContextMap threadContextMap,
            ITraceMapFactory traceMapFactory,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _configuration = configuration;

            _requestAnalysisDecider = requestAnalysisDecider;
            _threadDataContainer = threadDataContainer;
            _requestDataFactory = requestDataFactory;
            _threadContextMap = threadContextMap;
            _traceMapFactory = traceMapFactory;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;

            // Subscribing before the first UpdateConfig means a change raised during construction
            // still ends in a read of current values.
            _configuration.ConfigChanged += OnConfigChanged;

            UpdateConfig();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only the two enable flags affect this class, so other configuration changes skip the
            // re-read.
            if (e.ChangedContainsAny(new[] { "assess.enable", "protect.enable" }))
            {
                UpdateConfig();
            }
        }

        private void UpdateConfig()
        {
            // The flags are read when a context is created, so a change applies to requests
            // started afterwards; requests already in flight keep the contexts they were built
            // with.
            _isAssessEnabled = _configuration.GetBoolValue("assess.enable");
            _isProtectEnabled = _configuration.GetBoolValue("protect.enable");
        }

        /// <summary>
        /// Gets a <see cref="ThreadContext"/> for the specified thread, if one is present.
        /// If no thread context is present, one is created and stored for the specified thread.
        /// </summary>
        /// <param name="key">Unique identifier for the request and it's associated ASP.NET threads.</param>
        /// <param name="httpRequest">Http request to build threadContext from.</param>
        /// <param name="threadContext">out: Telrario thread data.  If thread context doesn't exist, one is created.</param>
        /// <returns>True, if request should be analyzed; false otherwise.</returns>
        public bool GetOrCreateRequestDataForThread(object key, RequestWrapper httpRequest, out ThreadContext threadContext)
        {
            // A null key cannot be looked up or stored, so the thread is reset to a non-analyzed
            // state and any assess context it held is ended first.
            if (key == null)
            {
                ClearContextMembers();
                threadContext = null;
                return false;
            }

            // A context already present for this key means another thread started the request, so
            // its decision is reused rather than deciding again.
            if (_threadContextMap.TryGetValue(key, out threadContext))
            {
                return ProcessExistingThreadContext(threadContext, key);
            }

            return ProcessNewThreadContext(key, httpRequest, out threadContext);
        }

        /// <summary>
        /// Sets telrario thread data to an existing thread context, which is assumed to have been started by another thread that is now completed.
        /// </summary>
        /// <param name="threadContext">Thread context data from an existing thread.</param>
        /// <param name="key">Unique identifier for the request and it's associated ASP.NET threads.</param>
        /// <returns>True, if request should be analyzed; false otherwise.</returns>
        private bool ProcessExistingThreadContext(ThreadContext threadContext, object key)
        {
            // A stored context can carry a negative decision; in that case this thread is cleared
            // rather than given the stored data.
            if (threadContext.ShouldRequestBeAnalyzed)
            {
                Logger.Trace(() => $"Using existing ThreadContext from thread: {threadContext.ParentThreadId} with key: {key.GetHashCode()}");
                SetContextMembersFromThreadContext(threadContext, existingThreadContext: true);

                return threadContext.ShouldRequestBeAnalyzed;
            }

            ClearContextMembers();

            return false; // not applicable
        }

        /// <summary>
        /// Creates a new <see cref="ThreadContext"/> for the running thread and initializes telrario thread data.
        /// <para />
        /// NOTE: It's assumed that these threads are starting in aspnet with no parent / child relationships.
        /// Therefore, it's safe to clear the thread data and start over with this thread context.
        /// </summary>
        /// <param name="key">Unique identifier for the request and it's associated ASP.NET threads.</param>
        /// <param name="request">Http request to build threadContext from.</param>
        /// <param name="threadContext">out: Telrario data to be returned representing the newly-created <see cref="ThreadContext"/></param>
        /// <returns>True, if request should be analyzed; false otherwise.</returns>
        private bool ProcessNewThreadContext(object key, RequestWrapper request, out ThreadContext threadContext)
        {
            // The decision is made once per key; later threads with the same key reuse the stored
            // result.
            var shouldRequestBeAnalyzed = _requestAnalysisDecider.Decide(request);

            if (!shouldRequestBeAnalyzed)
            {
                // A negative decision is still stored so later threads with the same key skip the
                // decider and return false straight away.
                threadContext = new ThreadContext(
                    shouldRequestBeAnalyzed: false,
                    request: null,
                    requestActivity: null,
                    responseState: null,
                    assessContext: null,
                    protectContext: null,
                    correlationId: default,
                    parentThreadId: Thread.CurrentThread.ManagedThreadId
                );

                // Clearing first ends any assess context left on this pooled thread by an earlier
                // request, so stale data does not leak into this one.
                ClearContextMembers();
                _threadContextMap.AddOrReplace(key, threadContext);

                return false;
            }

            ClearContextMembers();
            threadContext = CreateNewThreadContext(request);

            SetContextMembersFromThreadContext(threadContext, existingThreadContext: false);

            Logger.Trace(() => $"Created new ThreadContext for thread: {Thread.CurrentThread.ManagedThreadId} with key: {key.GetHashCode()}");

            // The map is written after the thread data is set, so the stored context matches what
            // this thread now holds.
            _threadContextMap.AddOrReplace(key, threadContext);

            return true;
        }

        /// <summary>
        /// Creates <see cref="ThreadContext"/> for the currently-running thread.
        /// </summary>
        /// <param name="request">Http request to build threadContext from.</param>
        /// <returns>Telrario thread context for currently-running thread.</returns>
        private ThreadContext CreateNewThreadContext(RequestWrapper request)
        {
            var requestData = _requestDataFactory.Create(request);

            // Assess and protect contexts exist only when their flag is on; consumers must handle
            // null for a disabled feature.
            var assessContext = !_isAssessEnabled ? null : new AssessContext(_traceMapFactory);
            // Request start is signalled here once per request; HandleRequestEnd in
            // ClearContextMembers is the matching end call.
            assessContext?.HandleRequestStart();
            var responseState = !_isAssessEnabled ? null : new ResponseState();

            var protectContext =
                !_isProtectEnabled ? null : _requestDataFactory.CreateProtectContext(request);

            return new ThreadContext(
                shouldRequestBeAnalyzed: true,
                request: requestData,
                requestActivity: new RequestActivity(),
                responseState: responseState,
                assessContext: assessContext,
                protectContext: protectContext,
                correlationId: default,
                parentThreadId: Thread.CurrentThread.ManagedThreadId
            );
        }

        /// <summary>
        /// Sets telrario thread data with the information given in the provided <see cref="ThreadContext"/>.
        /// </summary>
        /// <param name="threadContext">Source of telrario thread data.</param>
        /// <param name="existingThreadContext">Specifies if the given <see cref="ThreadContext"/> has been previously used by another thread.</param>
        private void SetContextMembersFromThreadContext(ThreadContext threadContext, bool existingThreadContext)
        {
            // Returning to the parent thread with unchanged references skips rebuilding the thread
            // data and keeps the profiler as it is.
            if (existingThreadContext && Thread.CurrentThread.ManagedThreadId == threadContext.ParentThreadId)
            {
                var threadData = _threadDataContainer.ThreadData;

                // Reference equality is intended: the contexts are shared objects, so matching
                // references mean this thread already holds this request's state.
                if (threadData.ShouldThreadBeAnalyzed == threadContext.ShouldRequestBeAnalyzed &&
                    threadData.Request == threadContext.Request &&
                    threadData.RequestActivity == threadContext.RequestActivity &&
                    threadData.ResponseState == threadContext.ResponseState &&
                    threadData.AssessContext == threadContext.AssessContext &&
                    threadData.ProtectContext == threadContext.ProtectContext)
                {
                    Logger.Trace($"ThreadDataContainer ThreadData won't be re-initialized as it already contains matching ThreadContext data");
                    return;
                }
            }

            if (existingThreadContext && threadContext.ParentThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                Logger.Trace($"Initializing thread's traceMap and input sources with existing information from thread:{threadContext.ParentThreadId}.");
            }

            // A new ThreadData object is assigned rather than mutating the current one, so another
            // thread that captured the old instance is not affected.
            var data = new ThreadData
            {
                ShouldThreadBeAnalyzed = threadContext.ShouldRequestBeAnalyzed,
                Request = threadContext.Request,
                RequestActivity = threadContext.RequestActivity,
                ResponseState = threadContext.ResponseState,
                AssessContext = threadContext.AssessContext,
                ProtectContext = threadContext.ProtectContext,
            };

            _threadDataContainer.ThreadData = data;
            _telrarioMiniProfilerSensorProvider.Current = threadContext.CurrentProfiler;
        }

        /// <summary>
        /// Ends the request for the calling thread and drops the stored context so later lookups
        /// with this key create a new one.
        /// </summary>
        public void HandleRequestEnd(object key)
        {
            ClearContextMembers();
            _threadContextMap.Remove(key);
        }

        private void ClearContextMembers()
        {
            // The assess context must be ended before the thread data is cleared, because clearing
            // loses the only reference held here.
            var assessContext = _threadDataContainer.ThreadData.AssessContext;

            assessContext?.HandleRequestEnd();

            _threadDataContainer.ClearThreadData();
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
