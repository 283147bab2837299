/*
 * Connects ASP.NET and WCF instrumentation callbacks to the agent's per-request state. Initialize
 * hands instance methods to the delegate helper under fixed names, and instrumented code then
 * calls them with a single state object: an HttpRequest, a control, body bytes, or a two-element
 * object array. The first time form-collection filling starts for a request, the request is judged
 * for analysis once. Its RequestContext, trace map and input sources are then kept in a weak table
 * keyed by the HttpRequest, so later callbacks for that request, even on other threads, restore
 * the same objects. Host and child thread callbacks carry the same state through a static map
 * shared by all instances, and WCF callbacks record service, method and route signature on the
 * request activity. AspnetRequestEnd records the activity, adds vulnerability headers, clears the
 * thread's contexts and drops the table entry.
 */
namespace LanlaTraNetFramework.Sensors
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Runtime.CompilerServices;
    using System.ServiceModel;
    using System.ServiceModel.Dispatcher;
    using System.Web;
    using System.Web.UI;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Finding.Event;
    using DalteNo.Wrappers;
    using LanlaTra.ApplicationActivity;
    using LanlaTra.Assess;
    using LanlaTra.Assess.Reporting;
    using LanlaTra.Assess.Reporting.Conversion;
    using LanlaTra.Exclusions;
    using LanlaTra.Model.Sampling;
    using LanlaTra.Model.Trace;
    using LanlaTra.Protect;
    using LanlaTra.Protect.Rules;
    using LanlaTra.Sensors;
    using LanlaTra.Sensors.Model;
    using LanlaTra.Sensors.Utilities;
    using LanlaTra.Utilities;
    using LanlaTraNetFramework.Assess.Wrappers;
    using LanlaTraNetFramework.RouteCoverage;
    using LanlaTraNetFramework.Sensors.DataFlow.Protect;
    using LanlaTraNetFramework.WebModule;
    using NLog;


    /// <summary>
    /// Sensor plugin for ASP.NET: receives the instrumentation callbacks and manages the per-request context.
    /// </summary>
    public class AspnetSensorPlugin : IAspnetSensorPlugin, ISensorPlugin
    {
        /// <summary>
        /// SupplementalData key that marks the current request as being inside form-collection
        /// filling. SetRequestInfo sets it, StoreCsrfFor_Callback removes it, and AddFormParameter
        /// records a parameter only while it is present and true.
        /// </summary>
        private const string FfcContextKey = "IsFFC";

        // Type of Func provided by .NET is used to provide a reflection assisted invocation.
        // The type is not available in the .NET Framework 2.0 so we have to be a little more explicit about the Func type to avoid runtime errors.
        private delegate HttpContext ReturnHttpContextFromThreadContext(object thisThreadContext);
        /// <summary>
        /// Built in the constructor by PopulateHttpContextDelegate. It stays null when the private
        /// ThreadContext type or its member cannot be found; in that case only a warning is logged.
        /// </summary>
        private ReturnHttpContextFromThreadContext _returnHttpContextFromThreadContextMethodDelegate;

        /// <summary>
        /// Request Analysis Decider.
        /// </summary>
        private RequestAnalysisDecider requestAnalysisDecider;

        private readonly IConfiguration config;

        /// <summary>
        /// Static, so every instance shares whichever map the most recent constructor call
        /// assigned. HostThread_Callback writes to it and ChildThread_Callback reads from it.
        /// </summary>
        private static IThreadContextMap threadContextContextMap;

        private readonly IProtectManager protectManager;

        private readonly SensorsInitState initState;

        private readonly IExclusionManager exclusionManager;

        private readonly IDelegateHelper delegateHelper;

        /// <summary>
        /// Becomes true as the constructor's last assignment, after the HttpContext accessor is
        /// prepared. SetRequestInfo, StoreCsrfFor_Callback, AspnetRequestEnd and
        /// CapturePostBodyImpl return early while it is false.
        /// </summary>
        private readonly bool initialized = false;

        /// <summary>
        /// Obtained with an "as" cast from the agent context, so it is null when the Assess context
        /// is some other type. Most callbacks dereference it without a null check.
        /// </summary>
        private readonly ThreadStaticAssessContext assessContext = null;

        private readonly IRequestContext requestContext;

        private readonly IRequestSamplingCache requestSamplingCache;

        private readonly ILoggingExtensions loggingExtensions;

        private readonly IApplicationActivityTracker applicationActivityTracker;

        private readonly IVulnerabilityHeaderHelper vulnerabilityHeaderHelper;

        // Weak reference table to HttpRequest.  See https://msdn.microsoft.com/en-us/library/system.runtime.compilerservices.conditionalweaktable(v=vs.80).aspx
        private readonly ConditionalWeakTable<HttpRequest, ContextMapEntry> contextMap = new ConditionalWeakTable<HttpRequest, ContextMapEntry>();

        /// <summary>
        /// Called once per analyzed request, and only while csrfRulePresent is true, to give that
        /// request its own CSRF handler.
        /// </summary>
        private readonly Func<NetFrameworkCsrfRequestHandler> csrfRequestHandlerGenerator;

        private readonly IDateTime dateTime;

        /// <summary>
        /// Written by SetCsrfRulesBasedOnConfig at Initialize and on every config change; read when
        /// a new RequestContext is built.
        /// </summary>
        private bool csrfRulePresent;

        /// <summary>
        /// Resolved from the type of the first invoker object seen and cached. Later calls reuse it
        /// whatever the type of their target object.
        /// </summary>
        private PropertyInfo beginMethodPropInfo;

        /// <summary>
        /// Cached the same way as beginMethodPropInfo, but for the synchronous invoker's Method
        /// property.
        /// </summary>
        private PropertyInfo methodPropInfo;

        /// <summary>
        /// True only when assess is disabled and route coverage is enabled. In that case the WCF
        /// callbacks also record a route signature.
        /// </summary>
        private bool isRouteDiscoveryEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="AspnetSensorPlugin"/> class.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <param name="protectManager">The protect manager.</param>
        /// <param name="threadContextContextMap">The thread context context map.</param>
        /// <param name="agentContext">The agent context.</param>
        /// <param name="sensorsInitState">State of the initialize sensors.</param>
        /// <param name="exclusionManager">The exclusion manager.</param>
        /// <param name="delegateHelper">The delegate helper.</param>
        /// <param name="csrfRequestHandlerGenerator">The csrf request handler generator.</param>
        /// <param name="dateTime">The date time.</param>
        /// <param name="requestSamplingCache">The request sampling cache.</param>
        /// <param name="loggingExtensions">The logging extensions.</param>
        /// <param name="applicationActivityTracker">The application activity tracker.</param>
        /// <param name="vulnerabilityHeaderHelper">The vulnerability header helper.</param>
        public AspnetSensorPlugin(
            IConfiguration config,
            IProtectManager protectManager,
            IThreadContextMap threadContextContextMap,
            IAgentContext agentContext,
            SensorsInitState sensorsInitState,
            IExclusionManager exclusionManager,
            IDelegateHelper delegateHelper,
            Func<NetFrameworkCsrfRequestHandler> csrfRequestHandlerGenerator,
            IDateTime dateTime,
            IRequestSamplingCache requestSamplingCache,
            ILoggingExtensions loggingExtensions,
            IApplicationActivityTracker applicationActivityTracker,
            IVulnerabilityHeaderHelper vulnerabilityHeaderHelper)
        {
            this.config = config;
            this.protectManager = protectManager;
            AspnetSensorPlugin.threadContextContextMap = threadContextContextMap;
            this.initState = sensorsInitState;
            this.exclusionManager = exclusionManager;
            this.delegateHelper = delegateHelper;
            // The "as" cast gives null instead of throwing when the Assess context is not
            // thread-static.
            this.assessContext = agentContext.Assess as ThreadStaticAssessContext;
            this.requestContext = agentContext.Request;
            this.csrfRequestHandlerGenerator = csrfRequestHandlerGenerator;
            this.dateTime = dateTime;
            this.requestSamplingCache = requestSamplingCache;
            this.loggingExtensions = loggingExtensions;
            this.applicationActivityTracker = applicationActivityTracker;
            this.vulnerabilityHeaderHelper = vulnerabilityHeaderHelper;
            // Runs before initialized is set. A failed lookup inside it only logs a warning, so
            // construction still completes.
            this.PopulateHttpContextDelegate();
            this.initialized = true;

            // Subscribes before the first evaluation below, so later changes to either key
            // recompute isRouteDiscoveryEnabled through OnAssessEnableChange.
            config.ConfigChanged += this.OnAssessEnableChange;
            this.isRouteDiscoveryEnabled = !config.GetBoolValue("assess.enable")
                && config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <exception cref="System.NullReferenceException">Could not set ASP.NET delegate fields.  Application will not be analyzed.</exception>
        public void Initialize()
        {
            // In a unit-test context, Initialize returns before the decider and any delegates are
            // created. No instrumented code then reaches these callbacks, and
            // ShouldRequestBeAnalyzed would have no decider to use.
            if (config.GetBoolValue("agent.dotnet.secret.is_unit_test_context"))
            {
                return;
            }

            Logging.LogVerbose(() => this.GetInitializeAppStr());

            // The decider combines configuration, the real application name, request sampling and
            // exclusions. ShouldRequestBeAnalyzed calls it for a request that is not yet in
            // contextMap.
            this.requestAnalysisDecider = new RequestAnalysisDecider(
                this.config,
                this.initState.Application.RealAppName,
                new RequestSampling(this.config, this.requestSamplingCache, this.dateTime),
                this.exclusionManager);

            try
            {
                // Each call stores an instance method in a named delegate field. From then on,
                // instrumented code reaches this object only through those delegates, passing one
                // object state.
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("HostThreadDelegate", this.HostThread_Callback, false);
                this.delegateHelper.CreateAndPopulateInstanceObjectDelegate("ChildThreadDelegate", this.ChildThread_Callback, false);

                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetEnterFillingFormCollectionDelegate", this.EnterFillingFormCollection_Callback, true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetLeaveFillingFormCollectionDelegate", this.LeaveFillingFormCollection_Callback, true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetAddFormParameterDelegate", this.AddFormParameter_Callback, true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetCapturePostBodyDelegate", this.CapturePostBody_Callback, true);

                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetRenderControlEnterDelegate", this.RenderControlEnter_Callback, true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetRenderControlLeaveDelegate", this.RenderControlLeave_Callback, true);

                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetAssociateWithCurrentThreadDelegate", this.AssociateWithCurrentThread_Callback, true);

                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetWcf_AsyncMethodInvokerDelegate", this.Wcf_AsyncMethodInvoker_Callback, true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetWcf_SyncMethodInvokerDelegate", this.Wcf_SyncMethodInvoker_Callback, true);

                delegateHelper.CreateAndPopulateInstanceObjectDelegate("AspnetGenerateResponseHeadersDelegate", this.GenerateResponseHeaders_Callback, true);
            }
            catch (InvalidCastException ex)
            {
                // A cast failure is logged and rethrown. Initialize then stops here, so the CSRF
                // setup and its config subscription below are skipped.
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex, Array.Empty<object>());
                throw;
            }
            catch (NullReferenceException ex)
            {
                // Same handling as the cast failure: log, rethrow, and skip the CSRF setup.
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex, Array.Empty<object>());
                throw;
            }

            // Evaluates the CSRF flag once now. The subscription on the next line re-evaluates it
            // on every later config change.
            this.SetCsrfRulesBasedOnConfig();
            this.config.ConfigChanged += this.OnCsrfMaskingRuleChange;
        }

        /// <summary>
        /// Compiles an accessor that reads the HttpContext held by System.Web's private
        /// thread-context object, avoiding a reflection call on every use. The assembly's runtime
        /// version decides which private layout to target.
        /// </summary>
        private void PopulateHttpContextDelegate()
        {
            Assembly aspnetWebEngineFxAssembly = typeof(HttpApplication).Assembly;

            // An image built for CLR 2 reports a version starting with "v2.". There the thread
            // context is a nested type of HttpApplication with a private _context field; otherwise
            // it is System.Web.ThreadContext with a non-public HttpContext property.
            if (aspnetWebEngineFxAssembly.ImageRuntimeVersion.StartsWith("v2.", StringComparison.Ordinal))
            {
                Type type = aspnetWebEngineFxAssembly.GetType("System.Web.HttpApplication+ThreadContext");
                if (type == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.HttpApplication+ThreadContext type not found.", Array.Empty<object>());
                    return;
                }

                FieldInfo feildInfo = type.GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance);
                if (feildInfo == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): ThreadContext._context field was not found.", Array.Empty<object>());
                    return;
                }

                // The DynamicMethod is owned by the private type, which lets its IL read that
                // type's non-public field directly.
                var dynamicMethod = new System.Reflection.Emit.DynamicMethod(
                    "GetHttpContextFromThreadContext_CLR2",
                    typeof(HttpContext),
                    new Type[] { typeof(object) },
                    type);
                ILGenerator ilGenerator = dynamicMethod.GetILGenerator();
                // Emitted body: load the object argument, cast it to the private type (a wrong
                // object throws InvalidCastException), read _context, and return it.
                ilGenerator.Emit(OpCodes.Ldarg_0);
                ilGenerator.Emit(OpCodes.Castclass, type);
                ilGenerator.Emit(OpCodes.Ldfld, feildInfo);
                ilGenerator.Emit(OpCodes.Ret);

                this._returnHttpContextFromThreadContextMethodDelegate = (ReturnHttpContextFromThreadContext)dynamicMethod.CreateDelegate(typeof(ReturnHttpContextFromThreadContext));
            }
            else
            {
                Type type = aspnetWebEngineFxAssembly.GetType("System.Web.ThreadContext");
                if (type == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext type not found.", Array.Empty<object>());
                    return;
                }

                PropertyInfo threadContextHttpContextProperty = type.GetProperty(
                    "HttpContext",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (threadContextHttpContextProperty == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.HttpContext property not found.", Array.Empty<object>());
                    return;
                }

                MethodInfo threadContextHttpContextMethodInfo =
                    threadContextHttpContextProperty.GetGetMethod(nonPublic: true);
                if (threadContextHttpContextMethodInfo == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.get_HttpContext method not found.", Array.Empty<object>());
                    return;
                }

                // Same approach as the CLR 2 branch, except that the emitted body calls the
                // non-public getter instead of reading a field.
                var getHttpContextFromThreadContext = new DynamicMethod(
                    "GetHttpContextFromThreadContext_CLR4",
                    typeof(HttpContext),
                    new Type[] { typeof(object) },
                    type);
                ILGenerator iLGeneratorForGetHttpContextFromThreadContext = getHttpContextFromThreadContext.GetILGenerator();
                iLGeneratorForGetHttpContextFromThreadContext.Emit(OpCodes.Ldarg_0);
                iLGeneratorForGetHttpContextFromThreadContext.Emit(OpCodes.Castclass, type);
                // A plain call (not callvirt) to the getter. The cast just before it guarantees
                // the receiver has the right type.
                iLGeneratorForGetHttpContextFromThreadContext.Emit(OpCodes.Call, threadContextHttpContextMethodInfo);
                iLGeneratorForGetHttpContextFromThreadContext.Emit(OpCodes.Ret);
                this._returnHttpContextFromThreadContextMethodDelegate = (ReturnHttpContextFromThreadContext)getHttpContextFromThreadContext.CreateDelegate(typeof(ReturnHttpContextFromThreadContext));
            }
        }

        /// <summary>
        /// Runs when form-collection filling begins. It makes sure the request has been judged and
        /// restored on this thread, then marks the request as inside form filling.
        /// </summary>
        private void SetRequestInfo(HttpRequest httpRequest)
        {
            if (!this.initialized)
            {
                return;
            }

            bool doNotCreateRequestContext = this.initState.ShouldIgnoreApplication;
            if (doNotCreateRequestContext)
            {
                return;
            }

            // Opens a ScopeHelper over the assess context for the duration of the decision and
            // marking, and disposes it when done.
            using (var scopeHelper = new ScopeHelper(this.assessContext))
            {
                bool shouldBeAnalyzed = this.ShouldRequestBeAnalyzed(httpRequest);

                // Only analyzed requests that have a current context get the flag, so
                // AddFormParameter ignores parameters from unanalyzed requests. The update lambda
                // returns true, so entering again leaves the flag true.
                if (shouldBeAnalyzed && this.requestContext.Current != null)
                {
                    this.requestContext.Current.SupplementalData.AddOrUpdate(
                        FfcContextKey,
                        true,
                        (context, isFfc) => { return true; });
                }
            }
        }

        /// <summary>
        /// Enters the filling the form collection.
        /// </summary>
        /// <param name="state">The state.</param>
        public void EnterFillingFormCollection_Callback(object state)
        {
            // The state is expected to be the HttpRequest whose form collection is about to be
            // filled.
            var httpRequest = state as HttpRequest;
            if (state != null)
            {
                this.SetRequestInfo(httpRequest);
            }
        }

        /// <summary>
        /// Ends form filling. The flag is removed first, so AddFormParameter stops recording; then
        /// the request's CSRF handler, if there is one, is told that every parameter has been read.
        /// </summary>
        private void StoreCsrfFor_Callback()
        {
            if (!this.initialized)
            {
                return;
            }

            bool doNotCreateRequestContext = this.initState.ShouldIgnoreApplication;
            if (doNotCreateRequestContext)
            {
                return;
            }

            if (this.requestContext.Current != null)
            {
                // Removing the flag does nothing if it was never set; the removed value is
                // discarded.
                this.requestContext.Current.SupplementalData.TryRemove(FfcContextKey, out _);
            }

            var csrfContext = this.requestContext.Current?.CsrfContext;
            if (csrfContext != null)
            {
                // leaving the form collection filling, so all parameters have been read.
                csrfContext.CsrfRequestHandler.OnAllParametersRead(this.requestContext.Current);
            }
        }

        /// <summary>
        /// Leaves the filling the form collection.
        /// </summary>
        /// <param name="state">The state.</param>
        public void LeaveFillingFormCollection_Callback(object state)
        {
            this.StoreCsrfFor_Callback();
        }

        /// <summary>
        /// Checks run in this order: recursion guard, pending block exception, empty name,
        /// form-filling flag. Only then is the parameter recorded and possibly passed to protect.
        /// </summary>
        private void AddFormParameter(string parameterName, string value)
        {
            if (ProtectScopeHelper.IsInsideProtectEvent)
            {
                // do not run this recursively, this event can be triggered by internal protect analysis code
                return;
            }

            var rc = this.requestContext.Current;
            // A block decision recorded earlier is raised here, inside the framework's form
            // parsing. The field is cleared before the throw, so the same exception is thrown
            // once.
            if (rc?.ProtectContext?.PendingBlockException != null)
            {
                Logging.LogDebug(() => "Detected pending block exception in AddFormParameter");

                var ex = rc.ProtectContext.PendingBlockException;
                rc.ProtectContext.PendingBlockException = null;
                throw ex;
            }

            if (string.IsNullOrEmpty(parameterName))
            {
                return;
            }

            // Parameters are dropped when there is no current request, the form-filling flag is
            // missing or false, or a protect event is in progress.
            if (rc == null || !rc.SupplementalData.TryGetValue(FfcContextKey, out var insideFfc) || !(bool)insideFfc || ProtectScopeHelper.IsInsideProtectEvent)
            {
                return;
            }

            using (var scopeHelper = new ScopeHelper(this.assessContext))
            {
                // AddParameters returns the values now resolved for the name. Protect sees them
                // only when protect.enable is on and at least one value exists.
                var resolvedParameterValues = rc.AddParameters(parameterName, value);
                if (this.config.GetBoolValue("protect.enable"))
                {
                    if (resolvedParameterValues != null && resolvedParameterValues.Count > 0)
                    {
                        this.protectManager.OnParameterResolved(rc, parameterName, resolvedParameterValues);
                    }
                }
            }
        }

        /// <summary>
        /// Called when a form parameter is added to the request's collection.
        /// </summary>
        /// <param name="state">The object state.</param>
        public void AddFormParameter_Callback(object state)
        {
            // Expects exactly { name, value }. An element that is not a string becomes null, and a
            // null or empty name is then ignored by AddFormParameter.
            if (state is object[] stateParams && stateParams != null && stateParams.Length == 2)
            {
                this.AddFormParameter(stateParams[0] as string, stateParams[1] as string);
            }
        }

        /// <summary>
        /// Gets the string for server protocol.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <returns>Version of HTTP protocol in use.</returns>
        public static string GetVersionFromServerProtocol(string protocol)
        {
            // Maps a server protocol string to a bare version, for example "HTTP/2" to "2.0" and
            // "HTTP/1.0" to "1.0". Any other string, including null, falls to the default "1.1".
            switch (protocol)
            {
                case "HTTP/0.9":
                    return "0.9";
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/2.0":
                case "HTTP/2":
                    return "2.0";
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// Called at end of each request.
        /// </summary>
        /// <param name="httpContext">HttpContext.</param>
        public void AspnetRequestEnd(HttpContext httpContext)
        {
            // End-of-request handling. With a current context it records activity (except on 404),
            // adds vulnerability headers and clears the thread's contexts; it then removes the
            // request's table entry unless the request is SignalR.
            if (!this.initialized)
            {
                return;
            }

            RequestContext currentRequestContext = this.requestContext.Current;
            if (currentRequestContext != null)
            {
                // A 404 response skips activity recording, but vulnerability headers are still
                // added below.
                if (httpContext.Response.StatusCode != 404)
                {
                    string userAgent = currentRequestContext.GetHeaderValue("User-Agent");
                    // Converts the input sources collected on this thread's assess context into
                    // event sources for the activity record.
                    var inputSources = EventSourceConverter.Convert(this.assessContext.InputSources);

                    this.applicationActivityTracker.RecordRequestEnd(
                        currentRequestContext.Activity,
                        userAgent,
                        this.initState.AppCreationSettings?.Assess?.EndorsedSessionId,
                        inputSources);
                }

                this.vulnerabilityHeaderHelper.AddObservedVulnerabilitiesToHeaderAtRequestEnd(
                    currentRequestContext,
                    new AspnetResponseWrapper(httpContext.Response));
                // Clears the thread-bound context, the analysis flag and the propagator-scope
                // flag, so the next request on this thread starts clean.
                this.ClearCurrentContexts();
            }

            var httpRequest = httpContext?.Request;
            if (httpRequest != null)
            {
                var httpRequestWrapper = httpContext.Request;

                // SignalR framework maintains HttpContext.Current until returned function is awaited.
                if (currentRequestContext != null && currentRequestContext.Activity?.Framework == AspNetFramework.SignalR)
                {
                    Logging.LogVerbose(() => "Skipping NullRequestData on SignalR request.");
                }
                else
                {
                    this.contextMap.Remove(httpRequestWrapper);
                }

                Logging.LogDebug(() => string.Format(
                    "ASP.NET Request End.  Request: {0} {1}. Response - ({2}).",
                    httpRequestWrapper.HttpMethod,
                    httpRequestWrapper.Url.AbsolutePath,
                    httpContext.Response.StatusCode));
            }
        }

        /// <summary>
        /// Called with the HTTP request body out-of-band.
        /// </summary>
        /// <param name="state">The object state.</param>
        public void CapturePostBody_Callback(object state)
        {
            // Only a byte array is accepted; any other state is ignored.
            if (state is byte[] bodyBytes && bodyBytes != null)
            {
                this.CapturePostBodyImpl(bodyBytes);
            }
        }

        /// <summary>
        /// Stores the raw request body on the current context. The first body set wins, and later
        /// calls return once BodySet is true.
        /// </summary>
        private void CapturePostBodyImpl(byte[] bodyBytes)
        {
            if (!this.initialized || bodyBytes == null)
            {
                return;
            }

            RequestContext currentRequestContext = this.requestContext.Current;
            if (currentRequestContext == null)
            {
                // A body can arrive on a thread with no restored context; it is then logged and
                // discarded.
                Logging.LogInfo(() => "Missing RequestData in CapturePostBody");
                return;
            }

            if (currentRequestContext.BodySet)
            {
                return;
            }

            currentRequestContext.SetBodyBytes(bodyBytes);
        }

        /// <summary>
        /// Accepts an HttpContextBase, an HttpContext or an HttpRequest. The URL is read only for
        /// the log line, and a state of any other type is still passed on with a null URL.
        /// </summary>
        private void AssociateWithCurrentThread(object state)
        {
            if (state == null)
            {
                return;
            }

            string url = null;
            if (state is HttpContextBase httpContextBase)
            {
                url = httpContextBase.Request.RawUrl;
            }
            else if (state is HttpContext httpContext)
            {
                url = httpContext.Request.RawUrl;
            }
            else if (state is HttpRequest httpRequest)
            {
                url = httpRequest.RawUrl;
            }

            Logging.LogInfo(() => "AspnetPlugin: AssociateWithCurrentThread, context url: " + url);
            // The static sensor uses the state object and the request context to tie the current
            // thread to the request's context.
            ThreadContextMapSensor.AssociateWithCurrentThread(state, this.requestContext);
        }

        /// <summary>
        /// Called when a control starts rendering.
        /// </summary>
        /// <param name="state">The object state.</param>
        public void RenderControlEnter_Callback(object state)
        {
            this.SaveControlId(state);
        }

        /// <summary>
        /// Called after a control has rendered.
        /// </summary>
        /// <param name="state">The state.</param>
        public void RenderControlLeave_Callback(object state)
        {
            // Removes the ControlId stored when the control started rendering. Nothing happens if
            // there is no request or no supplemental data.
            var rc = this.requestContext.Current;
            if (rc == null)
            {
                return;
            }

            var supplemental = rc.SupplementalData;
            if (supplemental == null)
            {
                return;
            }

            supplemental.TryRemove("ControlId", out var controlIdObject);
        }

        /// <summary>
        /// Records the ID of the control being rendered in the request's supplemental data, but
        /// only when the state is a Control and a request context exists.
        /// </summary>
        private void SaveControlId(object state)
        {
            var control = state as Control;
            if (control == null)
            {
                return;
            }

            var rc = this.requestContext.Current;
            if (rc == null)
            {
                return;
            }

            var supplemental = rc.SupplementalData;
            if (supplemental == null)
            {
                return;
            }

            // GetOrAdd keeps an existing ControlId. A nested control's enter therefore leaves the
            // outer ID in place, while that nested control's leave removes the entry.
            supplemental.GetOrAdd("ControlId", key => control.ID);
        }

        /// <summary>
        /// Decides whether the request should be analyzed and prepares its context.
        /// </summary>
        /// <param name="httpContext">httpContext.</param>
        /// <returns>boolean.</returns>
        private bool ShouldRequestBeAnalyzed(HttpRequest httpContext)
        {
            // A null request clears this thread's contexts and reports the request as not
            // analyzed.
            if (httpContext == null)
            {
                this.ClearCurrentContexts();
                return false;
            }

            // retrieve saved state if possible
            if (this.contextMap.TryGetValue(httpContext, out ContextMapEntry map))
            {
                this.requestContext.SetCurrent(map.RequestData);
                this.requestContext.ShouldRequestBeAnalyzed = map.ShouldRequestBeAnalyzed;

                // if associated with a request that was being analyzed, on this thread
                // store trace map in the request context
                if (map.ShouldRequestBeAnalyzed)
                {
                    if (this.config.GetBoolValue("assess.enable"))
                    {
                        // Reference comparisons skip the reset when this thread already holds the
                        // request's trace map or input sources.
                        if (this.assessContext.TraceMap != map.AssessTraceMap)
                        {
                            Logging.LogVerbose("Initializing thread's traceMap with existing tracemap HttpRequest context map", Array.Empty<object>());
                            this.assessContext.SetTraceMapOnCurrentThread(map.AssessTraceMap);
                        }

                        if (this.assessContext.InputSources != map.AssessInputSources)
                        {
                            Logging.LogVerbose("Initializing thread's InputSources with existing sources from HttpRequest context map", Array.Empty<object>());
                            this.assessContext.SetInputSourcesOnCurrentThread(map.AssessInputSources);
                        }
                    }
                }

                return map.ShouldRequestBeAnalyzed;
            }

            // not already in context map
            var shouldRequestBeScanned = this.requestAnalysisDecider.Decide(new HttpRequestWrapper(httpContext));
            this.requestContext.ShouldRequestBeAnalyzed = shouldRequestBeScanned;

            if (shouldRequestBeScanned)
            {
                NetFrameworkCsrfRequestHandler csrfHandler = null;
                if (this.csrfRulePresent)
                {
                    csrfHandler = this.csrfRequestHandlerGenerator();
                }

                // The context is created with the protect-mode flag and an optional CSRF handler.
                // It is made current before query parameters are extracted, so protect analysis
                // during extraction sees it.
                RequestContext rc = RequestContextFactory.Create(httpContext, this.requestAnalysisDecider.InProtectMode, csrfHandler);
                this.requestContext.SetCurrent(rc);

                try
                {
                    this.ExtractQueryAndPostParameters(httpContext, rc, this.requestAnalysisDecider.InProtectMode);
                }
                catch (AttackBlockedException abe)
                {
                    if (abe.BlockedAtEntry)
                    {
                        this.FlagRequestAsPreparedForAnalysis(httpContext, rc, true);
                    }

                    throw;
                }

                // Records the analyzed request with whatever context is current after extraction,
                // and installs a fresh trace map and input sources on this thread.
                this.FlagRequestAsPreparedForAnalysis(httpContext, this.requestContext.Current, true);
            }
            else
            {
                // Unanalyzed requests are recorded too, with a null context and no trace map, so
                // the decider runs only once for them as well.
                this.FlagRequestAsPreparedForAnalysis(httpContext, null, false);
            }

            return shouldRequestBeScanned;
        }

        /// <summary>
        /// Creates the per-request assess state for analyzed requests, installs it on the current
        /// thread, and stores it with the decision in contextMap. ConditionalWeakTable.Add throws
        /// if the key is already present, which is why callers reach this only after TryGetValue
        /// misses.
        /// </summary>
        private void FlagRequestAsPreparedForAnalysis(HttpRequest key, RequestContext requestDataToPersistInMap, bool shouldRequestBeAnalyzed)
        {
            TraceMap traceMap = null;
            ConcurrentDictionary<InputOriginSourceType, List<string>> inputSources = null;

            if (shouldRequestBeAnalyzed)
            {
                // The trace map keys traces weakly by the tracked object, so tracing does not keep
                // request objects alive.
                traceMap = new TraceMap(new ConditionalWeakTable<object, AssessTrace>(), this.loggingExtensions);
                this.assessContext.SetTraceMapOnCurrentThread(traceMap);

                inputSources = new ConcurrentDictionary<InputOriginSourceType, List<string>>();
                this.assessContext.SetInputSourcesOnCurrentThread(inputSources);
            }

            this.contextMap.Add(
                key,
                new ContextMapEntry(
                    shouldRequestBeAnalyzed,
                    requestDataToPersistInMap,
                    traceMap,
                    inputSources));
        }

        /// <summary>
        /// Walks every query-string key and adds each non-empty value to the request context; form
        /// values arrive later through AddFormParameter. In protect mode, each key's resolved
        /// values are then passed to protect.
        /// </summary>
        private void ExtractQueryAndPostParameters(
            HttpRequest httpRequest,
            RequestContext requestData,
            bool inProtectMode)
        {
            if (httpRequest == null)
            {
                return;
            }

            foreach (string key in httpRequest.QueryString.AllKeys)
            {
                // Null or empty keys are skipped; a query entry without "=", for example, has a
                // null key.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string[] values = httpRequest.QueryString.GetValues(key);
                if (values != null)
                {
                    foreach (string value in values)
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            requestData.AddParameters(key, value);
                        }
                    }
                }

                if (inProtectMode)
                {
                    // pass the resolved values to protect
                    var parameterValues = requestData.GetParameterValues(key);
                    if (parameterValues != null)
                    {
                        this.protectManager.OnParameterResolved(requestData, key, parameterValues);
                    }
                }
            }
        }

        /// <summary>
        /// Callback for tracking a thread during WCF invokation.
        /// </summary>
        /// <param name="state">Contains target object and target class instance.</param>
        public void AssociateWithCurrentThread_Callback(object state)
        {
            this.AssociateWithCurrentThread(state);
        }

        /// <summary>
        /// Gets WCF async route properties.
        /// </summary>
        /// <param name="targetObject">This object.</param>
        /// <param name="targetClassInstance">The instance of the invoking class.</param>
        private void Wcf_AsyncMethodInvoker_Callback(object targetObject, object targetClassInstance)
        {
            try
            {
                Type targetClassType = null;
                MethodInfo targetMethod = null;
                RequestActivity activity = this.requestContext.Current?.Activity;

                if (activity == null || targetObject == null)
                {
                    return;
                }

                if (this.beginMethodPropInfo == null)
                {
                    this.beginMethodPropInfo = targetObject.GetType().GetProperty("BeginMethod");
                }

                var beginMethodPropObject = this.beginMethodPropInfo?.GetValue(targetObject, null);
                targetMethod = beginMethodPropObject as MethodInfo;
                if (targetMethod == null)
                {
                    return;
                }

                // A null service instance throws here, and the catch below logs it. The type is
                // passed through the wrapper-stripping helper before it is recorded.
                targetClassType = WcfRouteDiscoverer.GetTypeWithoutUnityWrapper(targetClassInstance.GetType());
                // GetOrAdd keeps the first values recorded for this activity, so a later WCF call
                // in the same request does not overwrite them.
                activity.SupplementalData.GetOrAdd(FindingProperties.WcfService, key => targetClassType.ToString());
                activity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, key => targetMethod.Name);

                if (!this.isRouteDiscoveryEnabled)
                {
                    return;
                }

                string signature = WcfRouteDiscoverer.GetSignature(targetClassType, targetMethod);
                activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, key => signature);
            }
            catch (Exception ex)
            {
                using (var scopeHelper = new ScopeHelper(this.assessContext))
                {
                    Logging.LogError("Error getting WCF async properties. Error:{0}.", ex);
                }
            }
        }

        /// <summary>
        /// Callback for getting WCF route properties.
        /// </summary>
        /// <param name="state">Contains the target object and the target class instance.</param>
        public void Wcf_AsyncMethodInvoker_Callback(object state)
        {
            // Expects { invoker object, service instance }; any other shape is ignored.
            if (state is object[] stateObjs &&
                stateObjs != null &&
                stateObjs.Length == 2)
            {
                this.Wcf_AsyncMethodInvoker_Callback(stateObjs[0], stateObjs[1]);
            }
        }

        /// <summary>
        /// Gets WCF sync route properties.
        /// This WCF discovery callback uses reflection to extract the WCF service controller and method being invoked.
        /// </summary>
        /// <param name="targetObject">This object.</param>
        /// <param name="targetClassInstance">The instance of the class invoking WCF.</param>
        private void Wcf_SyncMethodInvoker_Callback(object targetObject, object targetClassInstance)
        {
            try
            {
                Type targetClassType = null;
                MethodInfo targetMethod = null;
                RequestActivity activity = this.requestContext.Current?.Activity;

                if (activity == null || targetObject == null)
                {
                    return;
                }

                if (this.methodPropInfo == null)
                {
                    this.methodPropInfo = targetObject.GetType().GetProperty("Method");
                }

                var methodPropObject = this.methodPropInfo?.GetValue(targetObject, null);
                targetMethod = methodPropObject as MethodInfo;
                if (targetMethod == null)
                {
                    return;
                }

                TraceHelper.SetPlatform("WCF Service", this.requestContext);

                targetClassType = WcfRouteDiscoverer.GetTypeWithoutUnityWrapper(targetClassInstance.GetType());
                activity.SupplementalData.GetOrAdd(FindingProperties.WcfService, key => targetClassType.ToString());
                activity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, key => targetMethod.Name);

                if (!this.isRouteDiscoveryEnabled)
                {
                    return;
                }

                string signature = WcfRouteDiscoverer.GetSignature(targetClassType, targetMethod);
                activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, key => signature);
            }
            catch (Exception ex)
            {
                using (var scopeHelper = new ScopeHelper(this.assessContext))
                {
                    Logging.LogError(string.Format("Error getting WCF properties. Error:{0}.", ex), Array.Empty<object>());
                }
            }
        }

        /// <summary>
        /// Callback for getting WCF route properties.
        /// </summary>
        /// <param name="state">Contains the target object and teh target class instance.</param>
        public void Wcf_SyncMethodInvoker_Callback(object state)
        {
            // Same two-element contract as the async wrapper.
            if (state is object[] stateObjs &&
                stateObjs != null &&
                stateObjs.Length == 2)
            {
                this.Wcf_SyncMethodInvoker_Callback(stateObjs[0], stateObjs[1]);
            }
        }

        /// <summary>
        /// Callback for generating the response headers.
        /// </summary>
        /// <param name="state">Contains the header collection and the HTTP context.</param>
        public void GenerateResponseHeaders_Callback(object state)
        {
            // Elements that are not of the expected types become null. A null HttpContext then
            // throws inside GenerateResponseHeaders and is logged there.
            if (state is object[] stateParams && stateParams.Length == 2)
            {
                var headerCollection = stateParams[0] as ArrayList;
                var httpContext = stateParams[1] as HttpContext;

                this.GenerateResponseHeaders(headerCollection, httpContext);
            }
        }

        /// <summary>
        /// Generates the response headers.
        /// </summary>
        /// <param name="headerCollection">The header collection.</param>
        /// <param name="httpContext">The HTTP context.</param>
        private void GenerateResponseHeaders(ArrayList headerCollection, HttpContext httpContext)
        {
            try
            {
                // Headers are produced through the response module registered under
                // "TelrarioResponseModule". Without that module only an error is logged.
                var httpResponseModule = httpContext.ApplicationInstance.Modules["TelrarioResponseModule"] as BaseTelrarioResponseModule;
                if (httpResponseModule != null)
                {
                    BaseTelrarioResponseModule.GenerateResponseHeaders(headerCollection, httpContext, httpResponseModule, this.config);
                }
                else
                {
                    Logging.LogError("TelrarioResponseModule could not be found in Application modules.", Array.Empty<object>());
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError("Error in GenerateResponseHeadersDelegate_Callback. Error: {0}", new object[] { ex });
            }
        }

        /// <summary>
        /// Host Thread callback, associates a state object with the current thread context map.
        /// </summary>
        /// <param name="o">The o.</param>
        public void HostThread_Callback(object o)
        {
            // Captures the current request, trace map and input sources under key o, but only for
            // an analyzed request. AddOrReplace means a reused key holds the latest capture.
            if (o != null && threadContextContextMap != null && this.requestContext.ShouldRequestBeAnalyzed)
            {
                threadContextContextMap.AddOrReplace(o, new ThreadContext(this.requestContext.Current, this.assessContext?.TraceMap, this.assessContext?.InputSources));
            }
        }

        /// <summary>
        /// Callback for a child thread that needs to be associated with the request context.
        /// </summary>
        /// <param name="o">The o.</param>
        public void ChildThread_Callback(object o)
        {
            if (o == null)
            {
                return;
            }

            if (threadContextContextMap == null || !threadContextContextMap.TryGetValue(o, out var contextValue))
            {
                return;
            }

            // A missing captured entry or one with no request data leaves this thread's contexts
            // untouched.
            if (contextValue?.RequestData == null)
            {
                return;
            }

            this.requestContext.SetCurrent(contextValue.RequestData);
            // The flag is set to true directly, because HostThread_Callback captures state only
            // for analyzed requests.
            this.requestContext.ShouldRequestBeAnalyzed = true;

            this.assessContext.SetTraceMapOnCurrentThread(contextValue.AssessTraceMap);
            this.assessContext.SetInputSourcesOnCurrentThread(contextValue.InputSources);
        }

        private string GetInitializeAppStr()
        {
            return "Initializing AspnetPluginCommon for application " + this.initState.Application.AppName;
        }

        /// <summary>
        /// Resets every piece of per-thread request state this class touches: the current request,
        /// the analysis flag and the propagator-scope flag.
        /// </summary>
        private void ClearCurrentContexts()
        {
            this.requestContext.SetCurrent(null);
            this.requestContext.ShouldRequestBeAnalyzed = false;
            this.assessContext.IsInsidePropagatorScope = false;
        }

        private void SetCsrfRulesBasedOnConfig()
        {
            // The flag is set when protect is enabled and the CSRF mode is anything other than
            // Off.
            if (this.config.GetBoolValue("protect.enable")
                && (this.config.GetProtectionModeValue("protect.rules.csrf.mode") != ProtectionMode.Off))
            {
                this.csrfRulePresent = true;
            }
        }

        private void OnCsrfMaskingRuleChange(object sender, ConfigValuesChangedEventArgs eventArgs)
        {
            this.SetCsrfRulesBasedOnConfig();
        }

        private void OnAssessEnableChange(object sender, ConfigValuesChangedEventArgs eventArgs)
        {
            // Recomputes only when one of the two keys changed. For example, assess.enable false
            // with route coverage true gives true; turning assess on gives false.
            if (eventArgs.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
            {
                this.isRouteDiscoveryEnabled = !this.config.GetBoolValue("assess.enable")
                    && this.config.GetBoolValue("agent.route_coverage.enable");
            }
        }
    }
}
