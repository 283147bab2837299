/*
 * Connects the agent to the ASP.NET (System.Web) request pipeline and WCF service invocation. It
 * registers named callbacks through the delegate helper, and each callback receives a single
 * object state. SetRequestInfo decides once per HttpRequest whether the request is analysed, and
 * it builds the RequestContext. It stores the result in a weak table keyed by the request, so any
 * later thread that handles the same request can restore the thread-static request data, trace map
 * and input sources. Form-collection filling, control rendering and host/child thread hand-off
 * update that per-request state. AspnetRequestEnd records activity, writes finding headers, clears
 * the thread and drops the table entry. The constructor must run before Initialize.
 */
namespace LanlaTraNetFramework.Sensors
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Security;
    using System.Web;
    using System.Web.UI;

    using DalteNo;
    using DalteNo.CommonConfig;
    using DalteNo.Configurations.Util;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Finding.Event;
    using DalteNo.Wrappers;
    using LanlaTra;
    using LanlaTra.Assess.Reporting.Conversion;
    using LanlaTra.Model.Sampling;
    using LanlaTra.Model.Trace;
    using LanlaTra.Protect;
    using LanlaTra.Protect.Rules.Csrf;
    using LanlaTra.RouteCoverage;
    using LanlaTra.Sensors;
    using LanlaTra.Sensors.ApplicationActivity;
    using LanlaTra.Sensors.Exclusions;
    using LanlaTra.Sensors.Model;
    using LanlaTra.Sensors.Utilities;
    using LanlaTra.Utilities;
    using LanlaTraNetFramework.RouteCoverage;
    using LanlaTraNetFramework.Sensors.DataFlow.Protect;
    using LanlaTraNetFramework.Utilities;
    using LanlaTraNetFramework.WebModule;

    using RequestContext = LanlaTra.Sensors.RequestContext;

    /// <summary>
    /// Sensor plugin whose public callbacks are invoked by the hooks registered in Initialize. Its
    /// per-request state lives in requestContext, in assessContext and in the contextMap weak
    /// table.
    /// </summary>
    public class AspnetSensorPlugin : ISensorPlugin
    {
        /// <summary>
        /// Response header name used by AspnetRequestEnd and AddFindingHeader. Each finding adds
        /// its own header under this one name.
        /// </summary>
        private const string FindingHeader = "telrario-finding";
        /// <summary>
        /// Supplemental-data key for the ID of the control being rendered. RenderControlEnter sets
        /// it, RenderControlLeave removes it and ProcessFinding reads it for WebForms reflected-xss
        /// findings.
        /// </summary>
        private const string ControlKey = "ControlId";
        /// <summary>
        /// Supplemental-data key holding true between EnterFillingFormCollection and
        /// LeaveFillingFormCollection. AddFormParameterRegular records a parameter only while this
        /// key holds true.
        /// </summary>
        private const string IsFFCSupplementalDataKey = "IsFFC";

        /// <summary>
        /// Built in Initialize rather than in the constructor. SetRequestInfo calls Decide on it
        /// whenever a request has no contextMap entry yet.
        /// </summary>
        private RequestAnalysisDecider analysisDecider;
        private readonly IConfig config;
        /// <summary>
        /// Weak table from HttpRequest to its analysis decision and shared assess state.
        /// InitializeContextMapEntry fills it, UpdateRequestContextFromContextMap reads it and
        /// AspnetRequestEnd removes entries.
        /// </summary>
        private readonly IObjectWeakTable<HttpRequest, ContextMapEntry> contextMap;
        /// <summary>
        /// Static, so it is shared by every instance, and each constructor call overwrites it.
        /// HostThread_Callback writes snapshots into it and ChildThread_Callback reads them back
        /// using the same key object.
        /// </summary>
        private static IThreadContextMap ThreadContextMap;
        private readonly IProtectManager protectManager;
        private readonly IDataStructureFactory dataStructureFactory;
        private readonly SensorsInitState sensorsInitState;
        private readonly IConfigurationManager configurationManager;
        private readonly IExclusionManager exclusionManager;
        private readonly IDelegateHelper delegateHelper;
        /// <summary>
        /// Assigned true as the constructor's final statement, after the thread-context getter has
        /// been resolved. Entry points return early while it is false.
        /// </summary>
        private readonly bool sensorHasBeenInitializedSuccessfully;
        /// <summary>
        /// Obtained with an 'as' cast from agentContext.Assess. It carries the thread-static trace
        /// map and input sources that this class installs or swaps on each thread.
        /// </summary>
        private readonly ThreadStaticAssessContext assessContext;
        private readonly IRequestContext requestContext;
        /// <summary>
        /// Despite its name, this field is set on both the CLR2 and the CLR4 path. It stays null
        /// when any reflection lookup fails, and AssociateWithCurrentThread then does nothing.
        /// </summary>
        private ThreadContextGetter _getContextForCLR2;
        /// <summary>
        /// Lazily cached from the runtime type of the first async invoker that reaches
        /// AddWcfRequestProperties, then reused for every later invoker.
        /// </summary>
        private PropertyInfo wcfAsyncBeginMethodPropertyInfo;
        /// <summary>
        /// Lazily cached from the runtime type of the first sync invoker that reaches
        /// AddWcfRequestPropertiesSync.
        /// </summary>
        private PropertyInfo wcfBeginMethodPropertyInfo;
        private readonly Func<NetFrameworkCsrfRequestHandler> csrfRequestHandlerGenerator;
        private readonly IFile file;
        private readonly Func<IList<ISensorPlugin>> sensorPluginsFactory;
        private readonly IDateTime dateTimeWrapper;
        private readonly IRequestSamplingCache requestSamplingCache;
        private readonly ILoggingExtensions loggingExtensions;
        private readonly IApplicationActivityTracker applicationActivityTracker;
        /// <summary>
        /// Set by InitializeMiscellaneous. When true, SetRequestInfo creates a CSRF request handler
        /// for each newly analysed request.
        /// </summary>
        private bool csrfRouteResolutionIsEnabled;

        /// <summary>
        /// Stores the dependencies, builds the weak request table and compiles the thread-context
        /// getter. It registers no delegates; Initialize does that.
        /// </summary>
        public AspnetSensorPlugin(
            IConfig config,
            IProtectManager protectManager,
            IDataStructureFactory dataStructureFactory,
            IThreadContextMap threadContextContextMap,
            IAgentContext agentContext,
            SensorsInitState sensorsInitState,
            IConfigurationManager configurationManager,
            IExclusionManager exclusionManager,
            IDelegateHelper delegateHelper,
            Func<NetFrameworkCsrfRequestHandler> csrfRequestHandlerGenerator,
            IFile file,
            Func<IList<ISensorPlugin>> sensorPluginsFactory,
            IDateTime dateTime,
            IRequestSamplingCache requestSamplingCache,
            ILoggingExtensions loggingExtensions,
            IApplicationActivityTracker applicationActivityTracker)
        {
            this.config = config;
            this.protectManager = protectManager;
            this.dataStructureFactory = dataStructureFactory;
            ThreadContextMap = threadContextContextMap;
            this.sensorsInitState = sensorsInitState;
            this.configurationManager = configurationManager;
            this.exclusionManager = exclusionManager;
            this.delegateHelper = delegateHelper;
            contextMap = dataStructureFactory.BuildWeakMapObjectTable<HttpRequest, ContextMapEntry>();
            // The request and assess views are taken from the same agent context, so the request
            // data and the trace maps installed per thread stay paired.
            this.assessContext = agentContext.Assess as ThreadStaticAssessContext;
            this.requestContext = agentContext.Request;
            this.csrfRequestHandlerGenerator = csrfRequestHandlerGenerator;
            this.file = file;
            this.sensorPluginsFactory = sensorPluginsFactory;
            dateTimeWrapper = dateTime;
            this.requestSamplingCache = requestSamplingCache;
            this.loggingExtensions = loggingExtensions;
            this.applicationActivityTracker = applicationActivityTracker;

            // Must run before the success flag is set. If a reflection lookup fails, the getter
            // stays null but construction still succeeds.
            SetGetHttpContextDelegateForClr2AndClr4();

            sensorHasBeenInitializedSuccessfully = true;
        }

        /// <summary>
        /// Skips everything under the unit-test config flag. Otherwise it builds the analysis
        /// decider and registers twelve named callbacks, then initialises response analysis and
        /// CSRF settings and subscribes to config changes.
        /// </summary>
        public void Initialize()
        {
            // This early return leaves analysisDecider null and registers no callbacks or config
            // subscription.
            if (config.GetBoolValue("agent.dotnet.secret.is_unit_test_context"))
            {
                return;
            }

            Logging.LogVerbose(() => InitializingMessage()); // It's important this log statement remain at Verbose so log plugins that are verbose don't skip logging every AppStart

            // The decider combines config, the application name, time-based request sampling and
            // the exclusion manager into one per-request yes/no.
            analysisDecider = new RequestAnalysisDecider(
                                                         config,
                                                         sensorsInitState.Application.RealAppName,
                                                         new RequestSampling(config, requestSamplingCache, dateTimeWrapper),
                                                         exclusionManager);

            try
            {
                // The host and child thread callbacks are registered with isStubbable false. All
                // other callbacks below pass true.
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "HostThreadDelegate",
                                                                       HostThread_Callback,
                                                                       isStubbable: false);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "ChildThreadDelegate",
                                                                       ChildThread_Callback,
                                                                       isStubbable: false);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetEnterFillingFormCollectionDelegate",
                                                                       EnterFillingFormCollection_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetLeaveFillingFormCollectionDelegate",
                                                                       LeaveFillingFormCollection_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetAddFormParameterDelegate",
                                                                       AddFormParameter_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetCapturePostBodyDelegate",
                                                                       CapturePostBody_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetRenderControlEnterDelegate",
                                                                       RenderControlEnter_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetRenderControlLeaveDelegate",
                                                                       RenderControlLeave_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetAssociateWithCurrentThreadDelegate",
                                                                       AssociateWithCurrentThread_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetWcf_AsyncMethodInvokerDelegate",
                                                                       Wcf_AsyncMethodInvoker_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetWcf_SyncMethodInvokerDelegate",
                                                                       Wcf_SyncMethodInvoker_Callback,
                                                                       isStubbable: true);
                delegateHelper.CreateAndPopulateInstanceObjectDelegate(
                                                                       "AspnetGenerateResponseHeadersDelegate",
                                                                       GenerateResponseHeaders_Callback,
                                                                       isStubbable: true);
            }
            catch (InvalidCastException ex)
            {
                // Both catch blocks log and rethrow. The failure therefore propagates, and
                // ResponseAnalysisHandler initialisation and the config subscription below are
                // skipped.
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex);
                throw;
            }
            catch (NullReferenceException ex)
            {
                Logging.LogError("Could not set ASP.NET delegate fields.  Application will not be analyzed. Error: " + ex);
                throw;
            }

            // The plugin list is produced by the factory at this moment and handed to the response
            // analysis handler.
            ResponseAnalysisHandler.Initialize(config, sensorsInitState.AppCreationSettings, sensorPluginsFactory(), configurationManager, protectManager, file);

            // Evaluated once now, then again on every ConfigChanged event through
            // ConfigChangedMiscellaneousInitialization.
            InitializeMiscellaneous();
            config.ConfigChanged += ConfigChangedMiscellaneousInitialization;
        }

        /// <summary>
        /// Compiles a delegate that extracts HttpContext from System.Web's internal thread-context
        /// object. The delegate reads a private field on CLR2 and calls a non-public property
        /// getter on CLR4. Each failed lookup logs a warning and returns, leaving the delegate
        /// null.
        /// </summary>
        private void SetGetHttpContextDelegateForClr2AndClr4()
        {
            Assembly systemWebAssembly = typeof(HttpApplication).Assembly;
            // The assembly's runtime version string decides the branch: "v2.0.50727" starts with
            // "v2." and takes the CLR2 path, while "v4.0.30319" takes the else path.
            bool isClr2 = systemWebAssembly.ImageRuntimeVersion.StartsWith("v2.", StringComparison.Ordinal);

            if (isClr2)
            {
                Type threadContextType = systemWebAssembly.GetType("System.Web.HttpApplication+ThreadContext");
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

                // Owning the dynamic method by the internal type lets its IL read that type's
                // non-public members. The method takes object so that callers never need to name
                // the internal type.
                var dynamicMethod = new DynamicMethod(name: "GetHttpContextFromThreadContext_CLR2", returnType: typeof(HttpContext), parameterTypes: new[] {
                    typeof(object)
                }, owner: threadContextType);
                ILGenerator il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);              // load 1st (only) argument (instance) onto evaluation stack
                il.Emit(OpCodes.Castclass, threadContextType);     // cast loaded argument to ThreadContext
                il.Emit(OpCodes.Ldfld, contextField);  // load _context field onto evaluation stack (from ThreadContext instance)
                il.Emit(OpCodes.Ret);                  // return _context field (HttpContext) from evaluation stack

                // The cast succeeds because the emitted method's signature, object in and
                // HttpContext out, matches ThreadContextGetter.
                _getContextForCLR2 = (ThreadContextGetter)dynamicMethod.CreateDelegate(typeof(ThreadContextGetter));
            }
            else  // clr4
            {
                // On CLR4 the thread context is a top-level internal type that exposes HttpContext
                // through a non-public instance property rather than a field.
                Type threadContextType = systemWebAssembly.GetType("System.Web.ThreadContext");
                if (threadContextType == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext type not found.");
                    return;
                }

                PropertyInfo httpContextProperty = threadContextType.GetProperty("HttpContext", BindingFlags.NonPublic | BindingFlags.Instance);
                if (httpContextProperty == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.HttpContext property not found.");
                    return;
                }

                // nonPublic true is required because the property getter is not public.
                MethodInfo contextFieldGetMethod = httpContextProperty.GetGetMethod(nonPublic: true);
                if (contextFieldGetMethod == null)
                {
                    Logging.LogWarning("AspnetPlugin.Init(): System.Web.ThreadContext.get_HttpContext method not found.");
                    return;
                }

                var dynamicMethod = new DynamicMethod(name: "GetHttpContextFromThreadContext_CLR4", returnType: typeof(HttpContext), parameterTypes: new[] {
                    typeof(object)
                }, owner: threadContextType);
                ILGenerator il = dynamicMethod.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);          // load 1st (only) argument (instance) onto evaluation stack
                il.Emit(OpCodes.Castclass, threadContextType);      // cast loaded argument to ThreadContext type
                il.Emit(OpCodes.Call, contextFieldGetMethod);  // call HttpContext property getter
                il.Emit(OpCodes.Ret);              // return HttpContext property value (HttpContext) from evaluation stack
                _getContextForCLR2 = (ThreadContextGetter)dynamicMethod.CreateDelegate(typeof(ThreadContextGetter));
            }
        }

        /// <summary>
        /// Resolves or creates the request's context inside an assess scope, then marks the
        /// form-collection window as open when the request is analysed.
        /// </summary>
        private void EnterFillingFormCollection(HttpRequest request)
        {
            if (!sensorHasBeenInitializedSuccessfully)
            {
                return;
            }

            if (sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }

            using (new ScopeHelper(assessContext))
            {
                var shouldBeAnalyzed = SetRequestInfo(request);

                if (shouldBeAnalyzed && requestContext.Current != null)
                {
                    // AddOrUpdate with an updater that always returns true keeps the flag true,
                    // however many times the window is entered.
                    requestContext.Current.SupplementalData.AddOrUpdate(IsFFCSupplementalDataKey, true, (key, val) => true);
                }
            }
        }

        /// <summary>
        /// The null check is on state, so a non-null state that is not an HttpRequest reaches
        /// SetRequestInfo as null, and that call clears the thread's request info.
        /// </summary>
        public void EnterFillingFormCollection_Callback(object state)
        {
            var request = state as HttpRequest;
            if (state == null)
            {
                return;
            }

            EnterFillingFormCollection(request);
        }

        /// <summary>
        /// Closes the form-collection window. After that, if the request has a CSRF context, it
        /// tells the CSRF handler that every parameter has been read.
        /// </summary>
        private void LeaveFillingFormCollection()
        {
            if (!sensorHasBeenInitializedSuccessfully)
            {
                return;
            }

            if (sensorsInitState.ShouldIgnoreApplication)
            {
                return;
            }

            if (requestContext.Current == null)
            {
                return;
            }

            // The flag is removed before the CSRF notification, so any form parameter reported
            // after this point is ignored.
            requestContext.Current.SupplementalData.GetDictionaryInterface().Remove(IsFFCSupplementalDataKey);

            var csrfContext = requestContext.Current.CsrfContext;

            if (csrfContext == null)
            {
                return;
            }

            csrfContext.CsrfRequestHandler.OnAllParametersRead(requestContext.Current);
        }

        public void LeaveFillingFormCollection_Callback(object state)
        {
            LeaveFillingFormCollection();

            return;
        }

        /// <summary>
        /// Records one form field on the current request and forwards it to Protect when protection
        /// is enabled.
        /// </summary>
        private void AddFormParameterRegular(string key, string value)
        {
            var aspRequestContext = requestContext.Current;

            // A pending block exception is cleared and then thrown, so it surfaces exactly once,
            // on the first parameter callback after it was set. This check runs before the key is
            // validated.
            if (aspRequestContext?.ProtectContext?.PendingBlockException != null)
            {
                Logging.LogDebug(() => "Detected pending block exception in AddFormParameter");
                var exception = aspRequestContext.ProtectContext.PendingBlockException;
                aspRequestContext.ProtectContext.PendingBlockException = null;
                throw exception;
            }

            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // Returns without recording when there is no request context, when the form-collection
            // flag is absent or false, or while ProtectScopeHelper reports being inside a protect
            // event.
            if (aspRequestContext == null ||
                !aspRequestContext.SupplementalData.TryGetValue(IsFFCSupplementalDataKey, out var isFFC) ||
                !(bool)isFFC ||
                ProtectScopeHelper.IsInsideProtectEvent)
            {
                return;
            }

            using (new ScopeHelper(assessContext))
            {
                var keyParam = aspRequestContext.AddParameters(key, value);

                // Protect is notified only when protection is enabled and AddParameters returned a
                // non-empty collection for the key.
                if (config.GetBoolValue("protect.enable") && keyParam != null && keyParam.Count > 0)
                {
                    protectManager.OnParameterResolved(aspRequestContext, key, keyParam);
                }
            }
        }

        /// <summary>
        /// Expects exactly two elements, key then value. Non-string elements become null; a null or
        /// empty key returns after the pending-block check.
        /// </summary>
        public void AddFormParameter_Callback(object state)
        {
            var value = state as object[];
            if (value?.Length != 2)
            {
                return;
            }

            AddFormParameterRegular(value[0] as string, value[1] as string);
        }

        /// <summary>
        /// Returns the per-request analysis decision at request start. Exceptions other than
        /// SecurityException are logged and turned into false; a SecurityException is not matched
        /// by the filter and propagates.
        /// </summary>
        public bool AspnetRequestStart(HttpContext context)
        {
            if (!sensorHasBeenInitializedSuccessfully)
            {
                return false;
            }

            var shouldBeAnalyzed = false;
            try
            {
                Logging.LogVerbose(() => "AspnetPluginCommon.AspnetRequestStart - calling SetRequestInfo");
                shouldBeAnalyzed = SetRequestInfo(context.Request);

                Logging.LogDebug(() => $"ASP.NET Request Start.  RequestData.url: {context.Request.HttpMethod} {context.Request.Url.AbsolutePath}. ShouldRequestBeAnalyzed: {shouldBeAnalyzed}.");
            }
            catch (Exception ex) when (!(ex is SecurityException))
            {
                shouldBeAnalyzed = false;
                Logging.LogError("Error during SetRequestInfo at RequestBegin. Error: {0}.", ex);
            }

            return shouldBeAnalyzed;
        }

        /// <summary>
        /// Maps the server protocol string to a bare version. For example, "HTTP/2" and "HTTP/2.0"
        /// both give "2.0". Any unlisted value, including null, falls to the default "1.1".
        /// </summary>
        public static string GetVersionFromServerProtocol(string protocol)
        {
            switch (protocol)
            {
                case "HTTP/1.1":
                    return "1.1";
                case "HTTP/1.0":
                    return "1.0";
                case "HTTP/0.9":
                    return "0.9";
                case "HTTP/2":
                case "HTTP/2.0":
                    return "2.0";
                default:
                    return "1.1";
            }
        }

        /// <summary>
        /// Finishes a request. When request data exists, it records activity, writes the findings
        /// collected for the response and clears the thread. It then removes the request's
        /// weak-table entry unless the activity is OWIN.
        /// </summary>
        public void AspnetRequestEnd(HttpContext httpContext)
        {
            if (!sensorHasBeenInitializedSuccessfully)
            {
                return;
            }

            var requestData = requestContext.Current;
            if (requestData != null)
            {
                var appActivity = requestData.Activity;
                // Responses with status 404 are not recorded as application activity. For example,
                // status 200 is recorded and status 404 is skipped.
                if (httpContext.Response.StatusCode != 404)
                {
                    var platform = requestData.GetHeaderValue("User-Agent");
                    // Input sources are read from the current thread's assess context, which
                    // SetRequestInfo or ChildThread_Callback installed for this request.
                    var convertedSources = EventSourceConverter.Convert(assessContext.InputSources);
                    applicationActivityTracker
                        .RecordRequestEnd(appActivity, platform, sensorsInitState.AppCreationSettings?.Assess?.EndorsedSessionId, convertedSources);
                }

                // Findings stored on the request data by AddFindingHeader, when no response was
                // reachable, are written here as headers. An HttpException stops the loop and is
                // logged at debug.
                if (sensorsInitState.LogAssessFindingsInHeader)
                {
                    if (httpContext?.Response != null)
                    {
                        try
                        {
                            foreach (var finding in requestData.LoggedFindings)
                            {
                                // One header per finding is added under the same name, e.g. two
                                // findings give two telrario-finding headers.
                                httpContext.Response.AddHeader(FindingHeader, finding);
                            }
                        }
                        catch (HttpException e)
                        {
                            Logging.LogDebug(() => $"Could not set assess finding header: {e}");
                        }
                    }
                }

                // Runs before the weak-table removal below. The thread's request data and analysis
                // flag are cleared even if the response is later reused.
                UnsetRequestInfo();
            }

            if (httpContext?.Request != null)
            {
                var request = httpContext.Request;

                // When requestData is null, the comparison is true and the entry is removed. Only
                // requests whose activity framework is OWIN keep their entry.
                if (requestData?.Activity?.Framework != DalteNo.TeamServerMessages.AspNetFramework.OWIN)
                {
                    contextMap.Remove(request);
                }
                else
                {
                    Logging.LogVerbose(() => "Skipping NullRequestData on SignalR request.");
                }

                Logging.LogDebug(() => $"ASP.NET Request End.  Request: {request.HttpMethod} {request.Url.AbsolutePath}. Response - ({httpContext.Response.StatusCode}).");
            }
        }

        /// <summary>
        /// Adds a finding header immediately when HttpContext.Current has a response. Otherwise it
        /// stores the finding on the request data, where AspnetRequestEnd later emits it. An
        /// HttpException is logged and swallowed.
        /// </summary>
        private void AddFindingHeader(string finding)
        {
            try
            {
                var httpContext = HttpContext.Current;
                var httpResponse = httpContext?.Response;
                if (httpResponse != null)
                {
                    httpResponse.AddHeader(FindingHeader, finding);
                }
                else
                {
                    var requestData = requestContext.Current;
                    requestData?.LogTelrarioFinding(finding);
                }
            }
            catch (HttpException e)
            {
                Logging.LogDebug(() => $"Could not set assess finding header: {e}");
            }
        }

        /// <summary>
        /// Stores the raw POST body on the current request. Null bytes are ignored, and only the
        /// first capture is kept because BodySet is checked first.
        /// </summary>
        private void CapturePostBody(byte[] bodyBytes)
        {
            bool sensorEnabled = sensorHasBeenInitializedSuccessfully;

            if (!sensorEnabled)
            {
                return;
            }

            if (bodyBytes == null)
            {
                return;
            }

            var requestData = requestContext.Current;
            if (requestData == null)
            {
                Logging.LogInfo(() => "Missing RequestData in CapturePostBody");
                return;
            }

            if (requestData.BodySet == false)
            {
                requestData.SetBodyBytes(bodyBytes);
            }
        }

        /// <summary>
        /// Remembers which control is rendering so ProcessFinding can attribute reflected-xss
        /// findings. Anything that is not a Control is ignored.
        /// </summary>
        private void RenderControlEnter(object control)
        {
            if (!(control is Control controlAsControl))
            {
                return;
            }

            var requestData = requestContext.Current;

            if (requestData == null)
            {
                return;
            }

            var supplementalData = requestData.SupplementalData;

            // GetOrAdd keeps an ID that is already stored. For example, if control A enters and
            // then control B enters, A's ID remains.
            supplementalData?.GetOrAdd(ControlKey, _ => controlAsControl.ID);
        }

        /// <summary>
        /// Only a byte[] state is forwarded. Anything else, including null, is ignored.
        /// </summary>
        public void CapturePostBody_Callback(object state)
        {
            if (state is byte[] capturedBytes)
            {
                CapturePostBody(capturedBytes);
            }
        }

        public void RenderControlEnter_Callback(object state)
        {
            RenderControlEnter(state);
        }

        public void RenderControlLeave_Callback(object state)
        {
            var requestData = requestContext.Current;
            // Removes the stored control ID whichever control is leaving. It is a no-op when the
            // key is absent or there is no request data.
            requestData?.SupplementalData?.TryRemove(ControlKey, out var _);
        }

        /// <summary>
        /// Restores the thread's request state from an existing weak-table entry and returns
        /// whether one existed. For analysed requests with assess enabled, it also installs the
        /// entry's trace map and input sources unless the thread already holds those same
        /// instances.
        /// </summary>
        private bool UpdateRequestContextFromContextMap(HttpRequest httpRequest)
        {
            var updated = contextMap.TryGetValue(httpRequest, out var entry);
            if (updated)
            {
                requestContext.SetCurrent(entry.RequestData);
                requestContext.ShouldRequestBeAnalyzed = entry.ShouldRequestBeAnalyzed;

                if (entry.ShouldRequestBeAnalyzed && config.GetBoolValue("assess.enable"))
                {
                    // this thread was not the one doing the analysis, so we must create the thread static assets used in assess
                    if (!ReferenceEquals(assessContext.TraceMap, entry.AssessTraceMap))
                    {
                        Logging.LogVerbose("Initializing thread's traceMap with existing tracemap HttpRequest context map");
                        assessContext.SetTraceMapOnCurrentThread(entry.AssessTraceMap);
                    }

                    if (!ReferenceEquals(assessContext.InputSources, entry.AssessInputSources))
                    {
                        Logging.LogVerbose("Initializing thread's InputSources with existing sources from HttpRequest context map");
                        assessContext.SetInputSourcesOnCurrentThread(entry.AssessInputSources);
                    }
                }
            }

            return updated;
        }

        /// <summary>
        /// Gives the current thread the request's context and returns whether the request is
        /// analysed. A null request clears the thread and returns false. A known request reuses its
        /// stored decision. A new request is decided, built, has its query parameters saved and is
        /// stored in the weak table.
        /// </summary>
        private bool SetRequestInfo(HttpRequest httpRequest)
        {
            if (httpRequest == null)
            {
                UnsetRequestInfo();
                return false;
            }

            if (!UpdateRequestContextFromContextMap(httpRequest))
            {
                // The decider runs only on a thread that finds no entry for this HttpRequest, so
                // each request is normally decided once.
                bool shouldRequestBeAnalyzed = analysisDecider.Decide(new HttpRequestWrapper(httpRequest));
                requestContext.ShouldRequestBeAnalyzed = shouldRequestBeAnalyzed;
                if (shouldRequestBeAnalyzed)
                {
                    // The CSRF handler stays null unless CSRF route resolution is enabled, and
                    // BuildRequestContext receives it either way.
                    NetFrameworkCsrfRequestHandler csrfRequestHandler = null;
                    if (csrfRouteResolutionIsEnabled)
                    {
                        csrfRequestHandler = csrfRequestHandlerGenerator();
                    }

                    var reqContext = RequestContextBuilder.BuildRequestContext(httpRequest, analysisDecider.InProtectMode, dataStructureFactory, csrfRequestHandler);
                    requestContext.SetCurrent(reqContext);

                    // If saving parameters throws AttackBlockedException with BlockedAtEntry set,
                    // the entry is stored before rethrowing, so other threads still find the
                    // context. Without BlockedAtEntry, no entry is stored.
                    try
                    {
                        SaveArbitraryParameterValues(httpRequest, reqContext, analysisDecider.InProtectMode);
                    }
                    catch (AttackBlockedException ex)
                    {
                        if (ex.BlockedAtEntry)
                        {
                            InitializeContextMapEntry(httpRequest, reqContext, true);
                        }
                        throw;
                    }

                    // requestContext.Current is the reqContext set just above.
                    InitializeContextMapEntry(httpRequest, requestContext.Current, true);
                }
                else
                {
                    // Non-analysed requests also get an entry, with null data, so later threads
                    // reuse the false decision instead of asking the decider again.
                    InitializeContextMapEntry(httpRequest, null, false);
                }
            }

            return requestContext.ShouldRequestBeAnalyzed;
        }

        /// <summary>
        /// Stores the request's decision and data in the weak table. For analysed requests, it
        /// creates a fresh trace map and input-source dictionary, installs them on the current
        /// thread and saves the same instances in the entry so every thread of the request shares
        /// them.
        /// </summary>
        private void InitializeContextMapEntry(HttpRequest httpRequest, RequestContext dataToSave, bool shouldAnalyzeRequest)
        {
            TraceMap recreatedTraceMap = null;
            IConcurrentDictionary<InputOriginSourceType, List<string>> recreatedInputSources = null;
            if (shouldAnalyzeRequest)
            {
                recreatedTraceMap = new TraceMap(
                                                 dataStructureFactory.BuildWeakMapObjectTable<object, AssessTrace>(),
                                                 loggingExtensions);
                assessContext.SetTraceMapOnCurrentThread(recreatedTraceMap);

                recreatedInputSources = dataStructureFactory.BuildConcurrentDictionary<InputOriginSourceType, List<string>>();
                assessContext.SetInputSourcesOnCurrentThread(recreatedInputSources);
            }

            contextMap.Add(httpRequest, new ContextMapEntry(shouldAnalyzeRequest, dataToSave, recreatedTraceMap, recreatedInputSources));
        }

        /// <summary>
        /// Copies non-empty query-string values into the request context. In protect mode, it
        /// reports each key's resolved values to Protect after all of that key's values have been
        /// added.
        /// </summary>
        private void SaveArbitraryParameterValues(HttpRequest httpRequest, RequestContext requestData, bool inProtectMode)
        {
            if (httpRequest == null)
            {
                return;
            }

            // Example: "?a=1&a=&b=" gives keys a and b. Key a records only "1", and b records
            // nothing, so in protect mode b gets a null value and is skipped.
            string[] arrKeys = httpRequest.QueryString.AllKeys;

            for (int i = 0; i < arrKeys.Length; i++)
            {
                string key = arrKeys[i];

                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string[] arrValues = httpRequest.QueryString.GetValues(key);
                foreach (string s in arrValues)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        requestData.AddParameters(key, s);
                    }
                }

                if (inProtectMode)
                {
                    // If there are no parameters, the tag isn't added and we'll get a null here
                    var keyParam = requestData.GetParameterValue(key);
                    if (keyParam == null)
                    {
                        continue;
                    }

                    protectManager.OnParameterResolved(requestData, key, keyParam);
                }
            }
        }

        /// <summary>
        /// Called when System.Web associates a thread with a request. It extracts HttpContext
        /// through the compiled getter and then runs SetRequestInfo, which normally restores the
        /// existing weak-table entry for that request.
        /// </summary>
        public void AssociateWithCurrentThread(object threadContext)
        {
            if (!sensorHasBeenInitializedSuccessfully)
            {
                return;
            }

            if (threadContext == null)
            {
                return;
            }

            if (_getContextForCLR2 == null)
            {
                return;
            }

            HttpContext context = _getContextForCLR2.Invoke(threadContext);

            if (context == null)
            {
                return;
            }

            using (new ScopeHelper(assessContext))
            {
                if (Logging.LogLevel == LoggingLevel.Verbose)
                {
                    Logging.LogVerbose(() => $"AspnetPlugin: AssociateWithCurrentThread, context url: {context.Request.Url}");
                }

                try
                {
                    // Errors other than SecurityException are logged, and the thread's request
                    // info is cleared so no partial context remains.
                    SetRequestInfo(context.Request);
                }
                catch (Exception ex) when (!(ex is SecurityException))
                {
                    Logging.LogError("Error during SetRequestInfo at AssociateWithCurrentThread. Error:{0}.", ex);
                    UnsetRequestInfo();
                }
            }
        }

        public void AssociateWithCurrentThread_Callback(object state)
        {
            AssociateWithCurrentThread(state);
        }

        /// <summary>
        /// Labels the current activity with the WCF service type and async begin-method name, plus
        /// the route signature when route coverage is enabled. GetOrAdd keeps values that are
        /// already stored, and any exception is logged.
        /// </summary>
        private void AddWcfRequestProperties(object asyncMethodInvoker, object instance)
        {
            try
            {
                var requestData = requestContext.Current;
                if (requestData == null)
                {
                    return;
                }

                var requestActivity = requestData?.Activity;
                if (requestActivity == null)
                {
                    return;
                }

                if (asyncMethodInvoker == null)
                {
                    return;
                }

                var beginMethodPropertyInfo = wcfAsyncBeginMethodPropertyInfo;
                if (beginMethodPropertyInfo == null) // in the unlikely event it isn't set during field injection; if they all fail, we might crash, but that's unlikely
                {
                    // Reflection on the first invoker's type supplies the PropertyInfo that is
                    // reused for all later async invokers.
                    wcfAsyncBeginMethodPropertyInfo = asyncMethodInvoker.GetType().GetProperty("BeginMethod");
                }

                var beginMethodInfo = wcfAsyncBeginMethodPropertyInfo?.GetValue(asyncMethodInvoker, null) as MethodInfo;

                if (beginMethodInfo == null)
                {
                    return;
                }

                // A null instance throws here, and the exception is caught and logged by the
                // handler below.
                var type = instance.GetType();
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.WcfService, _ => type.ToString());
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, _ => beginMethodInfo.Name);

                if (RouteCoverageUtils.IsEnabled(config))
                {
                    var sig = WcfRouteDiscoverer.GetSignature(type, beginMethodInfo);
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => sig);
                }
            }
            catch (Exception ex)
            {
                using (new ScopeHelper(assessContext))
                {
                    Logging.LogError("Error getting WCF async properties. Error:{0}.", ex);
                }
            }
        }

        /// <summary>
        /// Called Wcf_AsyncMethodInvoker
        /// </summary>
        /// <param name="state"></param>
        public void Wcf_AsyncMethodInvoker_Callback(object state)
        {
            // Expects exactly two elements: the method invoker and the service instance.
            if (!(state is object[] parameters) || parameters.Length != 2)
            {
                return;
            }

            AddWcfRequestProperties(parameters[0], parameters[1]);
        }

        /// <summary>
        /// Synchronous counterpart of AddWcfRequestProperties. It reads the invoker's Method
        /// property and also sets the platform to "WCF Service" before recording the service,
        /// method and optional route signature.
        /// </summary>
        private void AddWcfRequestPropertiesSync(object syncMethodInvoker, object instance)
        {
            try
            {
                var requestData = requestContext.Current;
                if (requestData == null)
                {
                    return;
                }
                var requestActivity = requestData?.Activity;
                if (requestActivity == null)
                {
                    return;
                }

                if (syncMethodInvoker == null)
                {
                    return;
                }

                var beginMethodPropertyInfo = wcfBeginMethodPropertyInfo;
                if (beginMethodPropertyInfo == null) // in the unlikely event it isn't set during field injection; if they all fail, we might crash, but that's unlikely
                {
                    wcfBeginMethodPropertyInfo = syncMethodInvoker.GetType().GetProperty("Method");
                }

                var beginMethodInfo = wcfBeginMethodPropertyInfo?.GetValue(syncMethodInvoker, null) as MethodInfo;
                if (beginMethodInfo == null)
                {
                    return;
                }
                // The platform is set only after a MethodInfo was obtained, so invokers without
                // one leave the platform unchanged.
                TraceHelper.SetPlatform("WCF Service", requestContext);
                var type = instance.GetType();
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.WcfService, _ => type.ToString());
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.WcfMethod, _ => beginMethodInfo.Name);

                if (RouteCoverageUtils.IsEnabled(config))
                {
                    var sig = WcfRouteDiscoverer.GetSignature(type, beginMethodInfo);
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => sig);
                }
            }
            catch (Exception ex)
            {
                using (new ScopeHelper(assessContext))
                {
                    Logging.LogError($"Error getting WCF properties. Error:{ex}.");
                }
            }
        }

        /// <summary>
        /// Called Wcf_SyncMethodInvoker
        /// </summary>
        /// <param name="state"></param>
        public void Wcf_SyncMethodInvoker_Callback(object state)
        {
            // Expects exactly two elements: the method invoker and the service instance.
            if (!(state is object[] value) || value.Length != 2)
            {
                return;
            }

            AddWcfRequestPropertiesSync(value[0], value[1]);
        }

        /// <summary>
        /// Finds the response module by its registered name among the application's modules and
        /// lets it add response headers. AttackBlockedException is rethrown so a block still
        /// propagates; other errors, including a null context, are logged.
        /// </summary>
        private void GenerateResponseHeaders(ArrayList headers, HttpContext httpContext)
        {
            try
            {
                var module = httpContext.ApplicationInstance.Modules["TelrarioResponseModule"] as BaseTelrarioResponseModule;
                if (module != null)
                {
                    BaseTelrarioResponseModule.GenerateResponseHeaders(headers, httpContext, module, config);
                }
                else
                {
                    Logging.LogError("TelrarioResponseModule could not be found in Application modules.");
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError("Error in GenerateResponseHeadersDelegate_Callback. Error: {0}", ex);
            }
        }

        /// <summary>
        /// Expects two elements, the header list and then the HttpContext. Elements of the wrong
        /// type become null before being passed on.
        /// </summary>
        public void GenerateResponseHeaders_Callback(object state)
        {
            if (!(state is object[] values) || values.Length != 2)
            {
                return;
            }

            var headers = values[0] as ArrayList;
            var httpContext = values[1] as HttpContext;

            GenerateResponseHeaders(headers, httpContext);
        }

        /// <summary>
        /// Runs on the thread that hands work to another thread. For analysed requests, it stores
        /// the current request data, trace map and input sources under the object o, replacing any
        /// earlier snapshot for o.
        /// </summary>
        public void HostThread_Callback(object o)
        {
            if (o == null)
            {
                return;
            }

            if (ThreadContextMap == null)
            {
                return;
            }

            if (requestContext.ShouldRequestBeAnalyzed)
            {
                ThreadContextMap.AddOrReplace(o, new ThreadContext(requestContext.Current, assessContext?.TraceMap, assessContext?.InputSources));
            }
        }

        /// <summary>
        /// Runs on the thread that receives work, using the same key object o. When a snapshot with
        /// request data exists, it installs that data, marks the thread as analysed and installs
        /// the snapshot's trace map and input sources.
        /// </summary>
        public void ChildThread_Callback(object o)
        {
            if (o == null)
            {
                return;
            }

            if (ThreadContextMap == null)
            {
                return;
            }

            if (!ThreadContextMap.TryGetValue(o, out ThreadContext threadContext))
            {
                return;
            }

            if (threadContext != null)
            {
                var requestData = threadContext.RequestData;
                if (requestData != null)
                {
                    requestContext.SetCurrent(threadContext.RequestData);
                    // Set to true unconditionally because HostThread_Callback stores snapshots
                    // only for analysed requests.
                    requestContext.ShouldRequestBeAnalyzed = true;
                    // There was a HostThread On Run issue where the AssessTraceMap was null. This is not the cause,
                    // but may help reduce the likelihood that this happens again.
                    assessContext.SetTraceMapOnCurrentThread(threadContext.AssessTraceMap);

                    // There was a HostThread On Run issue where the InputSources were null. This is not the cause,
                    // but may help reduce the likelihood that this happens again.
                    assessContext.SetInputSourcesOnCurrentThread(threadContext.InputSources);
                }
            }
        }

        /// <summary>
        /// Clears the thread's current request, the analysis flag and the propagator-scope flag.
        /// The thread's trace map and input sources are left in place.
        /// </summary>
        private void UnsetRequestInfo()
        {
            requestContext.SetCurrent(null);
            requestContext.ShouldRequestBeAnalyzed = false;
            assessContext.IsInsidePropagatorScope = false;
        }

        /// <summary>
        /// For WebForms reflected-xss findings where a control ID is recorded, it adds that ID to
        /// the finding and to its last event. It then emits or queues the finding header when
        /// header logging is on.
        /// </summary>
        public void ProcessFinding(FindingSensors finding)
        {
            var requestData = requestContext.Current;
            if (requestData != null && requestData.Activity.Framework == AspNetFramework.WebForms && finding.RuleId == "reflected-xss")
            {
                if (((IConcurrentDictionary<string, object>)requestData.SupplementalData).TryGetValue(ControlKey, out object controlId))
                {
                    string stringControlId = (string)controlId;

                    if (!string.IsNullOrEmpty(stringControlId))
                    {
                        // The last event is taken as the response event, so this path requires the
                        // finding to carry at least one event.
                        AssessEvent responseEvent = finding.Events[finding.Events.Count - 1];

                        finding.Properties.Add("controlID", stringControlId);

                        if (responseEvent.EventProperties == null)
                        {
                            responseEvent.EventProperties = new Dictionary<string, string>();
                        }

                        responseEvent.EventProperties.Add("webforms-trigger-control", stringControlId);
                    }
                }
            }

            if (sensorsInitState.LogAssessFindingsInHeader)
            {
                AddFindingHeader(finding.RuleId);
            }
        }

        /// <summary>
        /// Enables CSRF route resolution when protection is on and the CSRF mode parses to anything
        /// other than OFF. PROTECT is passed as the default to ParseProtectionMode.
        /// </summary>
        private void InitializeMiscellaneous()
        {
            var protectEnabled = config.GetBoolValue("protect.enable");
            if (!protectEnabled)
            {
                return;
            }
            if (ConfigUtil.ParseProtectionMode(config.GetStringValue("protect.rules.csrf.mode"), ProtectionMode.PROTECT) != ProtectionMode.OFF)
            {
                csrfRouteResolutionIsEnabled = true;
            }
        }

        /// <summary>
        /// Ignores the event arguments and re-reads every relevant setting from config.
        /// </summary>
        private void ConfigChangedMiscellaneousInitialization(object o, ConfigValuesChangedEventArgs e)
        {
            InitializeMiscellaneous();
        }

        /// <summary>
        /// Built only when the verbose log in Initialize actually evaluates its message lambda.
        /// </summary>
        private string InitializingMessage()
        {
            return "Initializing AspnetPluginCommon for application " + sensorsInitState.Application.AppName;
        }

        /// <summary>
        /// Signature of the compiled getter: it takes the internal thread-context object as object
        /// and returns its HttpContext.
        /// </summary>
        private delegate HttpContext ThreadContextGetter(object threadContext);
    }
}
