namespace LanlaTra.AspNet
{
    using System;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Logs.Loggers.Debugging;
    using global::LanlaTra.Model.Http;
    using global::LanlaTra.AspNet.Model.Http;
    using global::LanlaTra.AspNet.Model.Http.NonAssess;
    using global::LanlaTra.AspNet.Threading;
    using global::LanlaTra.Product.Assess;
    using global::LanlaTra.Utilities;
    using global::LanlaTra.Instrumentation.DiagnosticTimings;

    /// <summary>
    /// For now I just expect one instance of this object as static IOC; this may change later
    /// </summary>
    public class RequestDataManager : IRequestDataManager, IDisposable
    {
        /// <summary>
        /// This logger is only for debugging purposes
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("RequestDataManager");
        
        private readonly IAssessContext _assessContext;
        private readonly IConfiguration _configuration;
        private readonly IRequestAnalysisDecider _requestAnalysisDecider;
        private readonly IRequestContext _requestContext;
        private readonly IRequestDataFactory _requestDataFactory;
        private readonly IThreadContextMap _threadContextMap;
        private readonly ILoggingExtensions _loggingExtensions;
        private readonly IResponseContext _responseContext;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        private bool _isAssessEnabled;
        private bool _isProtectEnabled;

        public RequestDataManager(
            IAssessContext assessContext,
            IConfiguration configuration,
            IRequestAnalysisDecider requestAnalysisDecider,
            IRequestContext requestContext,
            IRequestDataFactory requestDataFactory,
            IThreadContextMap threadContextMap,
            ILoggingExtensions loggingExtensions,
            IResponseContext responseContext,
            ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            this._assessContext = assessContext;
            this._configuration = configuration;
            this._requestAnalysisDecider = requestAnalysisDecider;
            this._requestContext = requestContext;
            this._requestDataFactory = requestDataFactory;
            this._threadContextMap = threadContextMap;
            this._loggingExtensions = loggingExtensions;
            this._responseContext = responseContext;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            // The handler is detached in Dispose; without that, the configuration keeps this
            // instance alive and keeps calling it after disposal.
            this._configuration.ConfigChanged += new EventHandler<ConfigValuesChangedEventArgs>(this.OnConfigChanged);

            // The flags are read once here so they are valid before the first request; later they
            // change only through OnConfigChanged.
            this.UpdateConfig();
        }

        /// <summary>
        /// ConfigChanged event handler to update the cache when one of its values change
        /// </summary>
        /// <param name="sender">Event's sender</param>
        /// <param name="e">Changed config event arguments</param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these two keys feed the cached flags, so other config changes skip the reread.
            if (e.ChangedContainsAny("assess.enable", "protect.enable"))
            {
                this.UpdateConfig();
            }
        }

        /// <summary>
        /// Updates the cache details
        /// </summary>
        private void UpdateConfig()
        {
            this._isAssessEnabled = _configuration.GetBoolValue("assess.enable");
            this._isProtectEnabled = _configuration.GetBoolValue("protect.enable");
        }

        /// <summary>
        /// Gets the request data injected in a ThreadContext, or tries to create a new one, adds it to the
        /// thread->context map, and records whether to analyze the request from decision logic
        /// (IRequestAnalyzeChecker)
        /// </summary>
        /// <param name="key">Thread key used to locate the cached request data</param>
        /// <param name="httpRequest">The current http request being processed</param>
        /// <param name="requestData">
        /// Resulting cached data, from the thread context or a newly created cache object
        /// </param>
        /// <returns>True if the request should be analyzed or false otherwise</returns>
        public bool GetOrCreateRequestDataForThread(
            object key,
            RequestWrapper httpRequest,
            out RequestData requestData)
        {
            requestData = null;
            
            // With no key there is nowhere to store or find per-request state, so the shared
            // contexts are cleared and the request is treated as not analyzed.
            if (key == null)
            {
                this.SetContextMembersToNull();
                return false;
            }

            // A hit means the request was already decided on this or another thread, so the
            // decider is not run again for the same key.
            if (this._threadContextMap.TryGetValue(key, out ThreadContext threadContext))
            {
                requestData = threadContext.Request;
                return this.ProcessExistingThreadContext(threadContext, key);
            }
            else
            {
                return this.ProcessNewThreadContext(key, httpRequest, out requestData);
            }
        }

        private bool ProcessExistingThreadContext(ThreadContext threadContext, object key)
        {
            // A stored "not analyzed" entry still counts as a hit; it stops the decider from
            // running again and leads to the cleared contexts below.
            if (threadContext.ShouldRequestBeAnalyzed)
            {
                Logger.Trace(() => $"Using existing ThreadContext from thread {threadContext.ParentThreadId} with key:{key.GetHashCode()}");
                this.SetContextMembersFromThreadContext(threadContext, true);
                return threadContext.ShouldRequestBeAnalyzed;
            }
            
            this.SetContextMembersToNull();

            return false;
        }

        private bool ProcessNewThreadContext(object key, RequestWrapper request, out RequestData requestData)
        {
            // The decision is made once per key; both outcomes are stored in the map so later
            // lookups reuse it.
            bool shouldAnalyze = this._requestAnalysisDecider.Decide(request);

            if (shouldAnalyze)
            {
                ThreadContext newThreadContext = this.CreateNewThreadContext(request);

                Logger.Trace(() => $"Created new ThreadContext for thread with key:{key.GetHashCode()}");

                this._threadContextMap.AddOrReplace(key, newThreadContext);
                requestData = newThreadContext.Request;
                this.SetContextMembersFromThreadContext(newThreadContext, false);
                return true;
            }
            else
            {
                requestData = null;
                // A placeholder with no request data records the negative decision; ChildThread
                // returns early on its null Request.
                this._threadContextMap.AddOrReplace(key, new ThreadContext(false, null, null, null, null, null, default(CorrelationId), System.Threading.Thread.CurrentThread.ManagedThreadId));
                this.SetContextMembersToNull();
                return false;
            }

        }

        private ThreadContext CreateNewThreadContext(RequestWrapper request)
        {
            // Request data is always built for an analyzed request; the protect flag is passed in,
            // and only the assess flag decides whether tracking state is added below.
            RequestData requestData = this._requestDataFactory.Create(request, _isProtectEnabled);

            if (_isAssessEnabled)
            {
                return new ThreadContext(
                    true,
                    requestData,
                    new TraceMap(this._loggingExtensions), 
                    new System.Collections.Concurrent.ConcurrentDictionary<
                        global::DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType, System.Collections.Generic.List<string>>(), 
                        new Product.Assess.Reporting.ReportingThrottle(),
                        new ResponseState(),
                        default(CorrelationId), 
                        System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
            else
            {
                // With assess off, only the decision and the request data are kept;
                // SetContextMembersFromThreadContext skips the assess members, so the null trace
                // map, input sources, throttle and response state are never read.
                return new ThreadContext(true, requestData, null, null, null, null, default(CorrelationId), System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }

        /// <summary>
        /// Sets the contexts members preserving it with the cached values from the thread context
        /// </summary>
        /// <param name="threadContext">
        /// The thread context holding the cached request data and other members
        /// </param>
        /// <param name="existingThreadContext">false for new thread contexts</param>
        private void SetContextMembersFromThreadContext(
            ThreadContext threadContext,
            bool existingThreadContext)
        {
            this._requestContext.ShouldRequestBeAnalyzed =
                threadContext.ShouldRequestBeAnalyzed;

            // The assess members are copied only when assess is on, which matches the null members
            // stored by CreateNewThreadContext when it is off.
            if (this._isAssessEnabled)
            {
                _telrarioMiniProfilerSensorProvider.Current = threadContext.CurrentProfiler; 

                this._requestContext.SetCurrent(threadContext.Request);

                this._responseContext.State = threadContext.ResponseState;
                
                // Reset DeadZone state at every request
                this._requestContext.DeadZone = new Product.Assess.DeadZones.DeadZoneState();

                // Retain TraceMap and input sources from since they are related to the host thread
                if (existingThreadContext && threadContext.ParentThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
                {
                    Logger.Trace($"Initializing thread's traceMap and input sources with existing information from thread:{threadContext.ParentThreadId}.");
                }

                // The same trace map, input sources and throttle objects are shared, so findings
                // and throttling from every thread of one request go into one place.
                this._assessContext.TraceMap = threadContext.AssessTraceMap;
                
                this._assessContext.InputSources =
                    threadContext.InputSources;
                
                this._assessContext.ReportingThrottle =
                    threadContext.ReportingThrottle;
            }
        }

        /// <summary>
        /// Removes the request data from the thread context and call back to set the
        /// context members to null
        /// </summary>
        /// <param name="key"></param>
        public void HandleRequestEnd(object key)
        {
            // The shared contexts are cleared before the entry is removed, so this thread keeps no
            // reference to the finished request.
            this.SetContextMembersToNull();            
            this._threadContextMap.Remove(key);
        }

        /// <summary>
        /// Set the relevant context members to null / not analyzed. This is *subcase* for code readability only
        /// </summary>
        private void SetContextMembersToNull()
        {
            // DeadZone is set to null here, while an analyzed request gets a fresh DeadZoneState
            // each time its context is applied.
            this._requestContext.ShouldRequestBeAnalyzed =
                false;
            this._responseContext.State = null;
            this._requestContext.DeadZone = null;
            this._requestContext.SetCurrent(null);
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public void Dispose()
        {
            this._configuration.ConfigChanged -= this.OnConfigChanged;
        }
    }
}
