/*
 * Hooks an ASP.NET application's request pipeline and feeds per-request data to the analysis
 * engine. Instrumented host code invokes the public `*_Callback` methods through delegates that
 * `Initialize` binds; each callback unpacks an `object` state and forwards to a typed method.
 * `SetRequestInfo` is the hub: it maps every `HttpRequest` to a `ContextMapEntry` holding the
 * analysis decision, the `RequestContext` and a trace map, and installs them as the current
 * thread's state. Later callbacks, whether from thread association, child-thread hand-off, form
 * filling, control rendering or MVC/Web API/WCF dispatch, read or restore that state.
 * `AspnetRequestEnd` clears the thread state and drops the map entry, except for SignalR requests.
 */
using LanlaTra.Sensors;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Client;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Plugins.AssessmentEngine;
using LanlaTra.Plugins.Rasp;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using LanlaTra.WebModule;
using DryIoc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using System.Web;
using System.Web.UI;

namespace LanlaTra
{
    /// <summary>
    /// Sensor plugin instance whose methods serve as hook targets; the constructor prepares state,
    /// but hooks only reach it after `Initialize` has bound the delegates.
    /// </summary>
    public class AspnetSensorPlugin : ISensorPlugin
    {
        /// <summary>
        /// Response header name under which each finding's rule id is written, one header line per
        /// finding, by `AspnetRequestEnd` and `AddFindingToHeader`.
        /// </summary>
        private const string ASSESS_FINDINGS_HEADER_NAME = "telrario-finding";
        /// <summary>
        /// Supplemental-data key holding the ID of the WebForms control being rendered; set by
        /// `RenderControlEnter`, removed by `RenderControlLeave_Callback` and read by
        /// `ProcessFinding` for reflected-xss findings.
        /// </summary>
        private const string CONTROL_ID = "ControlId";
        /// <summary>
        /// Supplemental-data flag key that `EnterFillingFormCollection` sets to true and
        /// `LeaveFillingFormCollection` removes; `AddFormParameter` records fields only while it is
        /// present and true.
        /// </summary>
        private const string IS_FILLING_FORM_COLLECTION = "IsFFC";
        /// <summary>
        /// Bodies larger than this are dropped whole rather than truncated: a 4096-byte body is
        /// stored, a 4097-byte body is ignored.
        /// </summary>
        private const int MAX_POST_BODY = 4096;
        /// <summary>
        /// Signature for the compiled accessor that takes ASP.NET's internal thread context as a
        /// plain object and returns its `HttpContext`.
        /// </summary>
        private delegate HttpContext GetHttpContextDel(object threadContext);
        /// <summary>
        /// Filled by `SetHttpContextDelegate`; stays null when any reflection lookup fails, in
        /// which case `AssociateWithCurrentThread` returns without doing anything.
        /// </summary>
        private GetHttpContextDel GetHttpContextFromThreadContext;
        /// <summary>
        /// Assigned only in `Initialize`; `SetRequestInfo` needs it to decide on requests not yet
        /// present in `_contextRequestMap`.
        /// </summary>
        private RequestAnalysisDecider _requestDecider;
        private readonly Config _sensorConfig;
        /// <summary>
        /// Per-`HttpRequest` cache of the analysis decision, request data and trace map, so that
        /// every thread touching the same request shares one set of objects.
        /// </summary>
        private readonly IObjectWeakTable<HttpRequest, ContextMapEntry> _contextRequestMap;
        /// <summary>
        /// Static, so each constructed instance overwrites the map for all instances;
        /// `HostThread_Callback` writes it and `ChildThread_Callback` reads it.
        /// </summary>
        private static IThreadContextMap _threadContextMap;
        private readonly IDataStructureFactory _dataStructureFactory;
        private readonly SensorsInitState _sensorsInitState;
        /// <summary>
        /// Set to true as the constructor's last step; the form-filling, request start/end,
        /// post-body and thread-association entry points return early while it is false.
        /// </summary>
        private readonly bool _initialized;
        /// <summary>
        /// Obtained with an `as` cast, so it is null when the agent's `Assess` context is some
        /// other implementation.
        /// </summary>
        private readonly ThreadStaticAssessContext _assessContext;
        private readonly IRequestContext _requestContext;
        /// <summary>
        /// Created on the first MVC callback whose `Init` succeeds, then reused for all later
        /// requests; a failed `Init` leaves it null, so the next call tries again.
        /// </summary>
        private MvcControllerPropertyGetter _mvcGetter;
        /// <summary>
        /// Created lazily in the same way as `_mvcGetter`, but for Web API action contexts.
        /// </summary>
        private WebApiControllerPropertyGetter _webApiGetter;
        /// <summary>
        /// Looked up from the runtime type of the first async WCF invoker seen and reused for later
        /// invokers.
        /// </summary>
        private PropertyInfo _beginMethodField;
        /// <summary>
        /// Looked up from the runtime type of the first sync WCF invoker seen and reused for later
        /// invokers.
        /// </summary>
        private PropertyInfo _methodField;

        /// <summary>
        /// Stores the injected services, builds the request map and compiles the `HttpContext`
        /// accessor; callback binding is left to `Initialize`.
        /// </summary>
        public AspnetSensorPlugin(
            Config config,
            IDataStructureFactory dataStructureFactory,
            IThreadContextMap threadContextContextMap,
            IAgentContext agentContext,
            SensorsInitState sensorsInitState)
        {
            _sensorConfig = config;
            _dataStructureFactory = dataStructureFactory;
            _threadContextMap = threadContextContextMap;
            _sensorsInitState = sensorsInitState;
            // One table per plugin instance, keyed by the `HttpRequest` object itself rather than
            // by any request value.
            _contextRequestMap = _dataStructureFactory.BuildWeakMapObjectTable<HttpRequest, ContextMapEntry>();
            _assessContext = agentContext.Assess as ThreadStaticAssessContext;
            _requestContext = agentContext.Request;

            // Initialize Get HttpContext delegate
            SetHttpContextDelegate();

            // Mark plugin as initalized.
            _initialized = true;
        }
        /// <summary>
        /// Binds every host-facing delegate to this instance and then starts response analysis with
        /// every registered plugin. Under the unit-test config flag it returns before anything is
        /// bound, leaving `_requestDecider` unset. An `InvalidCastException` or
        /// `NullReferenceException` from any binding is logged and rethrown, so any later bindings
        /// and the `ResponseAnalysisHandler` setup never run.
        /// </summary>
        public void Initialize()
        {
            if (_sensorConfig.GetBoolValue("Telrario.IsUnitTestContext"))
            {
                return; // in unit test
            }
            Logging.LogVerbose("Initializing AspnetPluginCommon for application " + _sensorsInitState.Application.AppName);
            _requestDecider = new RequestAnalysisDecider(_sensorConfig, _sensorsInitState.Application);
            // These two types are passed unchanged to every `DelegateHelper` call below; each call
            // pairs a delegate name with the instance method to bind, both written with `nameof`
            // so renames stay in step.
            var pluginType = typeof(AspnetSensorPlugin);
            var domainExceptionType = typeof(CannotUnloadAppDomainException);
            try
            {
                // Callback delegates
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType, nameof(HostThreadDelegate), nameof(HostThread_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType, nameof(ChildThreadDelegate), nameof(ChildThread_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetEnterFillingFormCollectionDelegate), nameof(EnterFillingFormCollection_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetLeaveFillingFormCollectionDelegate), nameof(LeaveFillingFormCollection_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetAddFormParameterDelegate), nameof(AddFormParameter_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetCapturePostBodyDelegate), nameof(CapturePostBody_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetRenderControlEnterDelegate), nameof(RenderControlEnter_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetRenderControlLeaveDelegate), nameof(RenderControlLeave_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetAssociateWithCurrentThreadDelegate), nameof(AssociateWithCurrentThread_Callback));
                // Delegates targeting third-party libraries
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetMvcControllerInvokeActionDelegate), nameof(MvcControllerInvokeAction_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetWebApiControllerInvokeActionDelegate), nameof(WebApiControllerInvokeAction_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetWcf_AsyncMethodInvokerDelegate), nameof(Wcf_AsyncMethodInvoker_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetWcf_SyncMethodInvokerDelegate), nameof(Wcf_SyncMethodInvoker_Callback));
                DelegateHelper.CreateAndPopulateInstanceDelegate(
                    pluginType, this, domainExceptionType,
                    nameof(AspnetGenerateResponseHeadersDelegate), nameof(GenerateResponseHeaders_Callback));

            }
            catch (InvalidCastException ex)
            {
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex);
                throw;
            }
            catch (NullReferenceException ex)
            {
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex);
                throw;
            }
            // Resolves all `ISensorPlugin` registrations from the container, not just this
            // instance, and hands the list to `ResponseAnalysisHandler`.
            IEnumerable<ISensorPlugin> plugins = DependencyInjection.Container.ResolveMany<ISensorPlugin>();
            ResponseAnalysisHandler.Initialize(Config.Instance, plugins.ToList());
        }

        // <summary>
        // This method fills the GetHttpContextDel delegate to call a private method
        // which returns the HttpAplication.Context from the thread context object.
        // Note: This differs between IIS7 and IIS8
        // </summary>
        private void SetHttpContextDelegate()
        {
            var webAssembly = typeof(HttpApplication).Assembly;
            if (webAssembly.ImageRuntimeVersion.StartsWith("v2.", StringComparison.Ordinal))
            {
                //CLR2 / .NET 3.5
                Type threadContextType = webAssembly.GetType("System.Web.HttpApplication+ThreadContext");
                if (threadContextType == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.HttpApplication+ThreadContext type not found.");
                    return;
                }
                FieldInfo contextField = threadContextType.GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance);
                if (contextField == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): ThreadContext._context field was not found.");
                    return;
                }
                // Tying the `DynamicMethod` to `threadContextType` as its owner lets the emitted
                // IL reach that type's non-public members. The body loads the argument, casts it
                // to the thread-context type, reads `_context` and returns it; an argument of any
                // other type makes the cast throw `InvalidCastException`.
                var getArgumentReturn = new DynamicMethod("GetHttpContextFromThreadContext_CLR2", typeof(HttpContext), new[] { typeof(object) }, threadContextType);
                ILGenerator getArgGen = getArgumentReturn.GetILGenerator();
                getArgGen.Emit(OpCodes.Ldarg_0);
                getArgGen.Emit(OpCodes.Castclass, threadContextType);
                getArgGen.Emit(OpCodes.Ldfld, contextField);
                getArgGen.Emit(OpCodes.Ret);
                GetHttpContextFromThreadContext = (GetHttpContextDel)getArgumentReturn.CreateDelegate(typeof(GetHttpContextDel));
            }
            else
            {
                //Everything Else (IIS7.x? / IIS8)
                Type threadContextType = webAssembly.GetType("System.Web.ThreadContext");
                if (threadContextType == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext type not found.");
                    return;
                }
                PropertyInfo httpContextProp = threadContextType.GetProperty("HttpContext", BindingFlags.NonPublic | BindingFlags.Instance);
                if (httpContextProp == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.HttpContext property not found.");
                    return;
                }
                MethodInfo getHttpContextMethod = httpContextProp.GetGetMethod(true);
                if (getHttpContextMethod == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.get_HttpContext method not found.");
                    return;
                }
                // Same pattern as the CLR2 branch, except the IL calls the non-public property
                // getter instead of reading a field; `OpCodes.Call` invokes it non-virtually.
                var getArgumentReturn = new DynamicMethod("GetHttpContextFromThreadContext_CLR4", typeof(HttpContext), new[] { typeof(object) }, threadContextType);
                ILGenerator getArgGen = getArgumentReturn.GetILGenerator();
                getArgGen.Emit(OpCodes.Ldarg_0);
                getArgGen.Emit(OpCodes.Castclass, threadContextType);
                getArgGen.Emit(OpCodes.Call, getHttpContextMethod);
                getArgGen.Emit(OpCodes.Ret);
                GetHttpContextFromThreadContext = (GetHttpContextDel)getArgumentReturn.CreateDelegate(typeof(GetHttpContextDel));
            }
        }

        /// <summary>
        /// Marks the current request as filling its form collection, after first binding the
        /// request to this thread through `SetRequestInfo`. The flag is set only when the request
        /// is analyzed and a current `RequestContext` exists. `AddOrUpdate` stores true whether or
        /// not the key is already present.
        /// </summary>
        public void EnterFillingFormCollection(HttpRequest request)
        {
            if (!_initialized)
            {
                return;
            }
            if (_sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }
            using (new ScopeHelper(_assessContext))
            {
                if (SetRequestInfo(request) && _requestContext.Current != null)
                {
                    _requestContext.Current.SupplementalData.AddOrUpdate(IS_FILLING_FORM_COLLECTION, true, (k, v) => true);
                }
            }
        }

        /// <summary>
        /// Forwards the host's state as an `HttpRequest`; a non-null state of another type arrives
        /// as null, and `SetRequestInfo(null)` then clears the thread's request data and reports
        /// false.
        /// </summary>
        public void EnterFillingFormCollection_Callback(object state)
        {
            var request = state as HttpRequest;
            if (state != null)
            {
                EnterFillingFormCollection(request);
            }
        }

        public void LeaveFillingFormCollection()
        {
            if (!_initialized)
            {
                return;
            }
            if (_sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }
            // Removing the key closes the fill window, so later `AddFormParameter` calls on this
            // request are ignored; nothing happens when no request is current.
            _requestContext.Current?.SupplementalData.GetDictionaryInterface().Remove(IS_FILLING_FORM_COLLECTION);
        }

        /// <summary>
        /// The state argument is not used; the window is closed on whatever request is current on
        /// this thread.
        /// </summary>
        public void LeaveFillingFormCollection_Callback(object state)
        {
            LeaveFillingFormCollection();
        }

        // <summary>
        // Record individual Querystring keys/Form fields as Parameters.
        // </summary>
        private void AddFormParameter(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            var requestData = _requestContext.Current;
            if (requestData != null
                && requestData.SupplementalData.TryGetValue(IS_FILLING_FORM_COLLECTION, out object filling)
                && (bool)filling)
            {
                using (new ScopeHelper(_assessContext))
                {
                    var values = requestData.AddParameters(name, value);
                    // The RASP check gets every value now held for the name, not just the one just
                    // added, and only when "protect.enable" is on and at least one value exists.
                    if (Config.Instance.GetBoolValue("protect.enable")
                        && values != null && values.Count > 0)
                    {
                        RaspManager.Instance.OnParameterResolved(requestData, name, values);
                    }
                }
            }
        }

        /// <summary>
        /// Expects a two-element array [name, value]; any other shape is ignored. A non-string
        /// element becomes null, and a null name is then skipped by `AddFormParameter`.
        /// </summary>
        public void AddFormParameter_Callback(object state)
        {
            var arg = state as object[];
            if (arg != null && arg.Length == 2)
            {
                AddFormParameter(arg[0] as string, arg[1] as string);
            }
        }

        /// <summary>
        /// Binds the request to the current thread and returns whether it is analyzed. Any
        /// exception except `SecurityException` is logged and reported as false; a
        /// `SecurityException` propagates to the host.
        /// </summary>
        public bool AspnetRequestStart(HttpContext context)
        {
            if (!_initialized)
            {
                return false;
            }
            bool shouldRequestBeAnalyzed;
            try
            {
                Logging.LogVerbose("AspnetPluginCommon.AspnetRequestStart - calling SetRequestInfo");
                shouldRequestBeAnalyzed = SetRequestInfo(context.Request);
                // The message is built in a lambda, so the URL formatting runs only if debug
                // logging is enabled.
                Logging.Log(LoggingLevel.Debug, () =>
                    $"ASP.NET Request Start.  RequestData.url: {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}. ShouldRequestBeAnalyzed: {shouldRequestBeAnalyzed}.");
            }
            catch (Exception e) when (!(e is SecurityException))
            {
                shouldRequestBeAnalyzed = false;
                Logging.LogError("Error during SetRequestInfo at RequestBegin. Error: {0}.", e);
            }

            return shouldRequestBeAnalyzed;
        }

        /// <summary>
        /// Reduces the server protocol string to its version: both "HTTP/2" and "HTTP/2.0" give
        /// "2.0". Anything unlisted, such as "HTTP/3", and a null string, which a C# string switch
        /// sends to default, give "1.1".
        /// </summary>
        public static string GetVersionFromServerProtocol(string protocol)
        {
            switch (protocol)
            {
                case "HTTP/0.9":
                    return "0.9";
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/2.0":
                    return "2.0";
                case "HTTP/2":
                    return "2.0";
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// Request teardown, in this order: record activity end, emit logged findings as headers,
        /// clear the thread's request state, then drop the request's map entry. The thread state is
        /// cleared before the map is touched, so a later association on this thread starts clean.
        /// </summary>
        public void AspnetRequestEnd(HttpContext httpContext)
        {
            if (!_initialized)
            {
                return;
            }
            var requestData = _requestContext.Current;
            if (requestData != null)
            {
                // Record request end.
                if (requestData.Activity != null && httpContext.Response.StatusCode != 404)
                {
                    var userAgent = requestData.GetHeaderValue("User-Agent");
                    // Don't record 404 requests to prevent invalid request creation.
                    ApplicationActivityTracker.Instance.RecordRequestEnd(requestData.Activity, userAgent);
                }
                // Add header to signal findings in the completed request.
                if (_sensorsInitState.LogAssessFindingsInHeader)
                {
                    if (httpContext?.Response != null)
                    {
                        try
                        {
                            // Each logged finding becomes its own header line under the same name;
                            // if `AddHeader` throws `HttpException`, the findings after it are
                            // skipped and the error is logged at debug level.
                            foreach (string finding in requestData.LoggedFindings)
                            {
                                httpContext.Response.AddHeader(ASSESS_FINDINGS_HEADER_NAME, finding);
                            }
                        }
                        catch (HttpException hex)
                        {
                            Logging.Log(LoggingLevel.Debug, () => $"Could not set assess finding header: {hex}");
                        }
                    }
                }
                // Clears the thread's current request, analysis flag and propagator scope, so this
                // thread carries none of this request's state into later work.
                NullRequestData();
            }
            // Remove RequestData bound to HttpRequest in WeakMapObjectTable.
            var httpRequest = httpContext?.Request;
            if (httpRequest != null)
            {
                // SignalR sends subsequent requests asynchronously after it delegates to an HttpHandler, so we
                // can't remove and NullRequestData as normal.
                if (requestData == null || requestData.Activity?.Framework != AspNetFramework.SignalR)
                {
                    _contextRequestMap.Remove(httpRequest);
                }
                else
                {
                    Logging.LogVerbose("Skipping NullRequestData on SignalR request.");
                }

                Logging.Log(LoggingLevel.Debug, () =>
                     $"ASP.NET Request End.  Request: {httpRequest.HttpMethod} {httpRequest.Url.AbsolutePath}. " +
                     $"Response - ({httpContext.Response.StatusCode}).");
            }
        }

        /// <summary>
        /// Writes the rule id straight onto the live response when an `HttpContext` is available.
        /// With no current response, it is stored on the current request through
        /// `LogTelrarioFinding` instead. An `HttpException` from `AddHeader` is logged at debug
        /// level and swallowed.
        /// </summary>
        private void AddFindingToHeader(string finding)
        {
            try
            {
                HttpResponse response = HttpContext.Current?.Response;
                if (response == null)
                {
                    _requestContext.Current?.LogTelrarioFinding(finding);
                }
                else
                {
                    response.AddHeader(ASSESS_FINDINGS_HEADER_NAME, finding);
                }
            }
            catch (HttpException hex)
            {
                Logging.Log(LoggingLevel.Debug, () => $"Could not set assess finding header: {hex}");
            }
        }

        /// <summary>
        /// Stores the raw body bytes on the current request. Null and oversize bodies are ignored;
        /// a missing current request is logged at info level and the body is dropped.
        /// </summary>
        public void CapturePostBody(byte[] postData)
        {
            if (!_initialized || postData == null)
            {
                return;
            }
            // MAX_POST_BODY of 4096 is defined in the agent specification.
            if (postData.Length <= MAX_POST_BODY)
            {
                var request = _requestContext.Current;
                if (request == null)
                {
                    Logging.LogInfo("Missing RequestData in CapturePostBody");
                    return;
                }
                request.SetBody(postData);
            }
        }

        public void CapturePostBody_Callback(object state)
        {
            var arg = state as byte[];
            if (arg != null)
            {
                CapturePostBody(arg);
            }
        }

        /// <summary>
        /// Records the ID of the control starting to render; non-`Control` objects and threads with
        /// no request or supplemental data are ignored. `GetOrAdd` keeps an ID already stored, so
        /// when controls nest, the outer control's ID stays until the first leave removes the key.
        /// </summary>
        public void RenderControlEnter(object control)
        {
            var webControl = control as Control;
            if (webControl != null)
            {
                var requestData = _requestContext.Current;
                if (requestData == null)
                {
                    return;
                }
                var supplementalData = requestData.SupplementalData;
                if (supplementalData == null)
                {
                    return;
                }
                supplementalData.GetOrAdd(CONTROL_ID, s => webControl.ID);
            }
        }

        public void RenderControlEnter_Callback(object state)
        {
            RenderControlEnter(state);
        }

        public void RenderControlLeave_Callback(object state)
        {
            // Removes the control ID unconditionally; the removed value is discarded.
            _requestContext.Current?.SupplementalData?.TryRemove(CONTROL_ID, out object ignore);
        }

        /// <summary>
        /// Reports shutdown for the app pool named by the APP_POOL_ID environment variable, only
        /// when it is set and non-empty, then stops the sensor background thread in every case.
        /// </summary>
        public static void HostShutdown()
        {
            string appPoolID = Environment.GetEnvironmentVariable("APP_POOL_ID");
            if (!string.IsNullOrEmpty(appPoolID))
            {
                Logging.LogDebug("HostShutdown - process for appPool:{0} is shutting down.", appPoolID);
                MessageClientManager.Instance.SendAppPoolStatus(appPoolID, AgentEvents.Shutdown);
            }
            SensorBackgroundThread.StopThread();
        }

        // <summary>
        // This method is called to get/create a RequestData object that describes the
        // HTTP request, and then to store it where other plugins can find it.
        // The request object is stored into a hash in the httpRequest object.
        // Once that is done, the RequestData object is stored as the CurrentRequest
        // for the compute thread.
        // </summary>
        // <param name="httpRequest"></param>
        private bool SetRequestInfo(HttpRequest httpRequest)
        {
            if (httpRequest == null)
            {
                NullRequestData();
                return false;
            }
            // Get or create the RequestData for the  HttpRequest object.
            if (_contextRequestMap.TryGetValue(httpRequest, out ContextMapEntry contextMapEntry))
            {
                // If the HttpRequest is in the hashtable, then we've already calculated the RequestData object, so we
                // store it where we need for the thread.
                _requestContext.SetCurrent(contextMapEntry.RequestData);
                _requestContext.ShouldRequestBeAnalyzed = contextMapEntry.ShouldRequestBeAnalyzed;

                // The thread's trace map is swapped only for analyzed requests with assess
                // enabled, and only when it is a different instance, so repeat calls on the same
                // thread do not reset it.
                if (contextMapEntry.ShouldRequestBeAnalyzed && Config.Instance.GetBoolValue("assess.enable")
                    && !ReferenceEquals(_assessContext.TraceMap, contextMapEntry.AssessTraceMap))
                {
                    Logging.Log(LoggingLevel.Trace, "Initializing thread's traceMap with existing tracemap HttpRequest context map");
                    _assessContext.SetTraceMapOnCurrentThread(contextMapEntry.AssessTraceMap);
                }

                return contextMapEntry.ShouldRequestBeAnalyzed;
            }
            // If RequestData is not in the hash set, it means we haven't executed for this HttpRequest yet, and we
            // need to create a RequestData object, and store it to both the hash(!!) and to the thread-specific slot
            // which the Sensor() service understands
            bool shouldRequestBeAnalyzed = _requestDecider.Decide(new HttpRequestWrapper(httpRequest));
            _requestContext.ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
            if (shouldRequestBeAnalyzed)
            {
                RequestContext request = RequestContextHelpers.CreateFromHttpRequest(httpRequest, _requestDecider.InDefendMode, _dataStructureFactory);
                _requestContext.SetCurrent(request);
                try
                {
                    // Runs after `SetCurrent`, so parameter checks see the new request as current
                    // on this thread.
                    AddQuerystringAsParameters(httpRequest, request, _requestDecider.InDefendMode);
                }
                catch (AttackBlockedException e)
                {
                    // An attack blocked at entry still gets a map entry, so later hooks on this
                    // request find it; any other `AttackBlockedException` is rethrown without
                    // caching, and the next `SetRequestInfo` for that request decides again.
                    if (e.BlockedAtEntry)
                    {
                        // Record request context here because PreHandler access managment
                        // maybe first plugin to identify attack.
                        SaveRequestInContextMap(httpRequest, request, true);
                    }
                    throw;
                }
                SaveRequestInContextMap(httpRequest, _requestContext.Current, true);
            }
            else
            {
                // Non-analyzed requests are cached with null data and no trace map, so later calls
                // skip the decider; the cached branch then sets the current request to null.
                SaveRequestInContextMap(httpRequest, null, false);
            }
            return shouldRequestBeAnalyzed;
        }

        /// <summary>
        /// Every analyzed request gets a fresh trace map, installed on the calling thread and
        /// stored in the entry, so threads that later adopt the request share that map.
        /// </summary>
        private void SaveRequestInContextMap(HttpRequest httpRequest, RequestContext request, bool shouldRequestBeAnalyzed)
        {
            TraceMap traceMap = null;
            if (shouldRequestBeAnalyzed)
            {
                traceMap = new TraceMap(_dataStructureFactory.BuildWeakMapObjectTable<object, AssessTrace>());
                _assessContext.SetTraceMapOnCurrentThread(traceMap);
            }
            _contextRequestMap.Add(
                httpRequest,
                new ContextMapEntry(
                    shouldRequestBeAnalyzed,
                    request,
                    traceMap));
        }


        /// <summary>
        /// Adds every non-empty query value under its name; entries with a null or empty key, or
        /// with an empty value, are skipped. In defend mode the RASP check runs once per name with
        /// all of that name's values after they are added. For example, "?a=1&amp;a=2&amp;b=" adds
        /// a twice, adds nothing for b, and checks a with both values.
        /// </summary>
        private static void AddQuerystringAsParameters(HttpRequest httpRequest, RequestContext request, bool inDefendMode)
        {
            if (httpRequest == null)
            {
                return;
            }
            foreach (string name in httpRequest.QueryString.AllKeys)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                foreach (string value in httpRequest.QueryString.GetValues(name))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        continue;
                    }
                    request.AddParameters(name, value);
                }
                // Check for attacks only in defend mode
                if (inDefendMode)
                {
                    var values = request.GetParameterValue(name);
                    if (values != null)
                    {
                        RaspManager.Instance.OnParameterResolved(request, name, values);
                    }
                }
            }
        }

        /// <summary>
        /// Called with ASP.NET's internal thread-context object when it binds a request to a
        /// thread. It extracts the `HttpContext` through the compiled accessor and runs
        /// `SetRequestInfo` so this thread shares the request's data and trace map. A null
        /// argument, a null accessor or a null context makes it return early. Errors other than
        /// `SecurityException` are logged and the thread's request state is cleared.
        /// </summary>
        public void AssociateWithCurrentThread(object threadContext) // uses asp.net internal threadcontext object
        {
            if (!_initialized)
            {
                return;
            }

            if (threadContext == null)
            {
                return;
            }

            if (GetHttpContextFromThreadContext == null)
            {
                return;
            }
            HttpContext httpContext = GetHttpContextFromThreadContext(threadContext);
            if (httpContext == null)
            {
                return;
            }

            using (new ScopeHelper(_assessContext))
            {
                // The URL is formatted only at trace level, sparing the `ToString` call on every
                // other request.
                if (Logging.LogLevel == LoggingLevel.Trace)
                {
                    var contextUrl = httpContext?.Request.Url.ToString();
                    Logging.Log(
                        LoggingLevel.Trace,
                        () => "AspnetPlugin: AssociateWithCurrentThread, context url: " + contextUrl);
                }

                try
                {
                    SetRequestInfo(httpContext.Request); // needed to link the request from the logging thread to the compute thread
                }
                catch (Exception e) when (!(e is SecurityException))
                {
                    Logging.LogError("Error during SetRequestInfo at AssociateWithCurrentThread. Error:{0}.", e);
                    NullRequestData();
                }
            }
        }

        public void AssociateWithCurrentThread_Callback(object state)
        {
            AssociateWithCurrentThread(state);
        }

        /// <summary>
        /// Tags the request activity with MVC action, controller and route, plus a route signature
        /// when route coverage is enabled. It returns early when the request is not analyzed, has
        /// no activity, has no controller context, or the getter cannot initialize. `GetOrAdd`
        /// keeps the first value per key, so a second action within the same request does not
        /// overwrite the first. Every exception is logged as a warning and swallowed.
        /// </summary>
        public void MvcControllerInvokeAction(object objControllerContext, object objControllerDescriptor, string actionName)
        {
            try
            {
                using (new ScopeHelper(_assessContext))
                {
                    if (!_requestContext.ShouldRequestBeAnalyzed)
                    {
                        return;
                    }

                    RequestActivity activity = _requestContext.Current?.Activity;
                    if (activity == null)
                    {
                        Logging.Log(LoggingLevel.Info, () => $"RequestActivity was null during MvcControllerInvokeAction for {actionName}");
                        return;
                    }

                    if (objControllerContext == null)
                    {
                        return;
                    }

                    if (_mvcGetter == null)
                    {
                        var getter = new MvcControllerPropertyGetter();
                        if (!getter.Init(objControllerContext))
                        {
                            return;
                        }
                        _mvcGetter = getter;
                    }

                    TraceHelper.SetPlatform("ASP.NET MVC", _requestContext);

                    activity.SupplementalData.GetOrAdd(FindingProperties.MvcAction, k => actionName);

                    var controller = _mvcGetter.GetControllerType(objControllerContext);
                    activity.SupplementalData.GetOrAdd(FindingProperties.MvcController, k => controller);

                    activity.SupplementalData.GetOrAdd(FindingProperties.MvcRoute, k => _mvcGetter.GetRoute(objControllerContext));

                    if (Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        string mvcParameters = MvcControllerPropertyGetter.GetParameters(objControllerContext, objControllerDescriptor, actionName);
                        // The signature has the form Controller.Action(parameters), built from the
                        // getter's controller type, the action name and the parameter text
                        // returned by `GetParameters`.
                        var routeSignature = $"{controller}.{actionName}({mvcParameters})";
                        Logging.Log(LoggingLevel.Debug, () => $"Coverage - {nameof(AspnetSensorPlugin)}.{nameof(MvcControllerInvokeAction)} - observed {routeSignature}");
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
                    }
                }
            }
            catch (Exception e)
            {
                using (new ScopeHelper(_assessContext))
                {
                    Logging.Log(LoggingLevel.Warn, () => $"{nameof(AspnetSensorPlugin)}.{nameof(MvcControllerInvokeAction)} - Error getting MVC properties. Error: {e}.");
                }
            }
        }

        /// <summary>
        /// Expects a three-element array [controllerContext, controllerDescriptor, actionName];
        /// other shapes are ignored, and a non-string name becomes null.
        /// </summary>
        public void MvcControllerInvokeAction_Callback(object state)
        {
            using (new ScopeHelper(_assessContext))
            {
                if (state is object[] args && args.Length == 3)
                {
                    MvcControllerInvokeAction(args[0], args[1], args[2] as string);
                }
            }
        }

        /// <summary>
        /// Web API counterpart of the MVC hook: action, controller and route are read through the
        /// lazily created getter and added with `GetOrAdd`. The activity check comes before the
        /// analysis check. A failed getter `Init` returns without tagging anything, and exceptions
        /// are logged as errors.
        /// </summary>
        public void WebApiControllerInvokeAction(object actionContext)
        {
            try
            {
                RequestActivity activity = _requestContext.Current?.Activity;
                if (activity == null)
                {
                    return;
                }

                if (_requestContext.ShouldRequestBeAnalyzed)
                {
                    if (_webApiGetter == null)
                    {
                        var getter = new WebApiControllerPropertyGetter();
                        if (getter.Init(actionContext))
                        {
                            _webApiGetter = getter;
                        }
                        else
                        {
                            return;
                        }
                    }

                    TraceHelper.SetPlatform("ASP.NET Web Api", _requestContext);

                    var action = _webApiGetter.GetAction(actionContext);
                    var controller = _webApiGetter.GetControllerType(actionContext);
                    var route = _webApiGetter.GetRoute(actionContext);

                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiAction, k => action);
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiController, k => controller);
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebApiRoute, k => route);

                    if (Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        var webApiParameters = _webApiGetter.GetParameters(actionContext);
                        var routeSignature = $"{controller}.{action}({webApiParameters})";
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
                    }
                }
            }
            catch (Exception e)
            {
                using (new ScopeHelper(_assessContext))
                {
                    Logging.LogError($"Error getting Web API properties. Error:{e}.");
                }
            }
        }

        public void WebApiControllerInvokeAction_Callback(object state)
        {
            WebApiControllerInvokeAction(state);
        }

        /// <summary>
        /// Tags the activity with the WCF service type and method, read from the invoker's
        /// "BeginMethod" property, plus a route signature when coverage is on. Unlike the sync
        /// path, it does not call `SetPlatform`. When the property is missing or does not hold a
        /// `MethodInfo`, nothing is recorded.
        /// </summary>
        public void Wcf_AsyncMethodInvoker(
            object invoker,
            object instance)
        {
            try
            {
                RequestActivity activity = _requestContext.Current?.Activity;
                if (activity == null)
                {
                    return;
                }

                if (invoker == null)
                {
                    return;
                }

                if (_beginMethodField == null)
                {
                    _beginMethodField = invoker.GetType().GetProperty("BeginMethod");
                }

                var method = _beginMethodField?.GetValue(invoker, null);
                var methodInfo = method as MethodInfo;
                if (methodInfo != null)
                {
                    var instanceType = instance.GetType();

                    activity.SupplementalData.GetOrAdd(FindingProperties.WcfService, k => instanceType.ToString());
                    activity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, k => methodInfo.Name);

                    if (Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        string routeSignature = WcfRouteDiscoverer.GetSignature(instanceType, methodInfo);
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
                    }
                }
            }
            catch (Exception e)
            {
                using (new ScopeHelper(_assessContext))
                {
                    Logging.LogError("Error getting WCF async properties. Error:{0}.", e);
                }
            }
        }

        /// <summary>
        /// Expects a two-element array [invoker, service instance]; other shapes are ignored.
        /// </summary>
        public void Wcf_AsyncMethodInvoker_Callback(object state)
        {
            var args = state as object[];
            if (args != null && args.Length == 2)
            {
                Wcf_AsyncMethodInvoker(args[0], args[1]);
            }
        }
        /// <summary>
        /// Same as the async invoker, but it reads the invoker's "Method" property and also marks
        /// the platform as a WCF service before tagging.
        /// </summary>
        public void Wcf_SyncMethodInvoker(
            object invoker,
            object instance)
        {
            try
            {
                RequestActivity activity = _requestContext.Current?.Activity;
                if (activity == null)
                {
                    return;
                }

                if (invoker == null)
                {
                    return;
                }

                if (_methodField == null)
                {
                    _methodField = invoker.GetType().GetProperty("Method");
                }

                MethodInfo methodInfo = _methodField?.GetValue(invoker, null) as MethodInfo;
                if (methodInfo != null)
                {
                    TraceHelper.SetPlatform("WCF Service", _requestContext);
                    var instanceType = instance.GetType();

                    activity.SupplementalData.GetOrAdd(FindingProperties.WcfService, k => instanceType.ToString());
                    activity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, k => methodInfo.Name);

                    if (Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        string routeSignature = WcfRouteDiscoverer.GetSignature(instanceType, methodInfo);
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => routeSignature);
                    }
                }
            }
            catch (Exception e)
            {
                using (new ScopeHelper(_assessContext))
                {
                    Logging.LogError($"Error getting WCF properties. Error:{e}.");
                }
            }
        }

        /// <summary>
        /// Expects a two-element array [invoker, service instance]; other shapes are ignored.
        /// </summary>
        public void Wcf_SyncMethodInvoker_Callback(object state)
        {
            var args = state as object[];
            if (args != null && args.Length == 2)
            {
                Wcf_SyncMethodInvoker(args[0], args[1]);
            }
        }

        /// <summary>
        /// Expects a two-element array [ArrayList of headers, HttpContext]; elements of the wrong
        /// type arrive as null.
        /// </summary>
        public void GenerateResponseHeaders_Callback(object state)
        {
            var args = state as object[];
            if (args != null && args.Length == 2)
            {
                var arrayList = args[0] as ArrayList;
                var context = args[1] as HttpContext;
                GenerateResponseHeaders(arrayList, context);
            }
        }

        /// <summary>
        /// Passes header generation to the module registered under "TelrarioResponseModule" in the
        /// application's module collection. A missing module is logged as an error.
        /// `AttackBlockedException` propagates so the block reaches the host, while every other
        /// exception, including one from a null context, is logged and swallowed.
        /// </summary>
        private void GenerateResponseHeaders(ArrayList arrayList, HttpContext context)
        {
            try
            {
                var telrarioResponseModule = context.ApplicationInstance.Modules["TelrarioResponseModule"] as BaseTelrarioResponseModule;
                if (telrarioResponseModule != null)
                {
                    BaseTelrarioResponseModule.GenerateResponseHeaders(arrayList, context, telrarioResponseModule);
                }
                else
                {
                    Logging.LogError("TelrarioResponseModule could not be found in Application modules.");
                }
            }
            catch (AttackBlockedException)
            {
                // Rethrow so we don't hit the catch-all and rethrow it.
                throw;
            }
            catch (Exception e)
            {
                Logging.LogError("Error in GenerateResponseHeadersDelegate_Callback. Error: {0}", e);
            }
        }

        /// <summary>
        /// Stores the current request and trace map under the host-supplied key object when the
        /// request is analyzed, replacing any earlier entry; a matching `ChildThread_Callback` with
        /// the same key restores them on another thread.
        /// </summary>
        public void HostThread_Callback(object o)
        {
            if (o == null)
            {
                return;
            }
            if (_threadContextMap == null)
            {
                return;
            }
            if (_requestContext.ShouldRequestBeAnalyzed)
            {
                _threadContextMap.AddOrReplace(o, new ThreadContext(_requestContext.Current, _assessContext.TraceMap));
            }
        }

        /// <summary>
        /// Adopts the request and trace map stored under the key by `HostThread_Callback`. Missing
        /// keys and entries without request data are ignored. The analysis flag is set to true
        /// because only analyzed requests are ever stored, and the entry is left in the map.
        /// </summary>
        public void ChildThread_Callback(object o)
        {
            if (o == null)
            {
                return;
            }
            if (_threadContextMap == null)
            {
                return;
            }
            if (!_threadContextMap.TryGetValue(o, out ThreadContext threadContext))
            {
                return;
            }
            if (threadContext?.RequestData == null)
            {
                return;
            }
            _requestContext.SetCurrent(threadContext.RequestData);
            _requestContext.ShouldRequestBeAnalyzed = true;
            _assessContext.SetTraceMapOnCurrentThread(threadContext.AssessTraceMap);
        }

        /// <summary>
        /// Resets all per-thread request state that `SetRequestInfo` and `ChildThread_Callback`
        /// establish, and also leaves any propagator scope.
        /// </summary>
        private void NullRequestData()
        {
            _requestContext.SetCurrent(null);
            _requestContext.ShouldRequestBeAnalyzed = false;
            _assessContext.IsInsidePropagatorScope = false;
        }

        /// <summary>
        /// For WebForms reflected-xss findings, links the finding to the control being rendered.
        /// The control ID goes into the finding's properties and onto its last event, whose
        /// property dictionary is created if absent. Then, when enabled, the rule id is written as
        /// a response header.
        /// </summary>
        public void ProcessFinding(FindingSensors finding)
        {
            // If the request is web forms and the finding is a reflected xss
            // we want to relate it to the calling webcontrol
            var requestData = _requestContext.Current;
            if (requestData.Activity.Framework == AspNetFramework.WebForms
                && finding.RuleId == "reflected-xss")
            {
                if (requestData.SupplementalData.TryGetValue(CONTROL_ID, out object controlIdVal))
                {
                    string controlId = (string)controlIdVal;
                    if (!string.IsNullOrEmpty(controlId))
                    {
                        AssessEvent @event = finding.Events[finding.Events.Count - 1];
                        finding.Properties.Add("controlID", controlId);
                        if (@event.EventProperties == null)
                        {
                            @event.EventProperties = new Dictionary<string, string>();
                        }
                        @event.EventProperties.Add("webforms-trigger-control", controlId);
                    }
                }
            }
            // Add response header (if enabled)
            if (_sensorsInitState.LogAssessFindingsInHeader)
            {
                // Only the rule id goes into the header, not the finding's details.
                AddFindingToHeader(finding.RuleId);
            }
        }
    }
}
