/*
 * An ASP.NET HTTP module. The first Init in an AppDomain builds the sensor configuration, once,
 * under a lock, and the result is kept in static state shared by every module instance. Each Init
 * then hooks pipeline events, but only when a configuration was loaded and the application is not
 * archived. Per request, BeginRequest creates a fresh ResponseAnalysisHandler and stores it on the
 * instance. Later events (post-authenticate, pre-send content, CPM header generation) reuse that
 * handler. AppDomain unload stops the background job thread and disposes the finding cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using DalteNo;
using DalteNo.Azure;
using DalteNo.Config;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Client;
using LanlaTra.Client.NamedPipe;
using LanlaTra.Findings;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Utilities;
using LanlaTra.WebModule;
using EvraRel.Azure;
using EvraRel.Plugins.Rasp;
using EvraRel.RouteCoverage;
using DalteNo4.DataStructures;
using HttpApplication = System.Web.HttpApplication;

namespace LanmeRia
{
    /// <summary>
    /// The module itself; one instance exists per HttpApplication object, while configuration and
    /// background jobs live in static members so they are shared across all instances in the
    /// AppDomain.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class TelrarioResponseModule4: IHttpModule
    {
        /// <summary>
        /// The module may receive more than one HTTP request before it is configured, but the
        /// initialization code must run only once, hence we use _configured.
        /// volatile because we do a double "check-lock" which needs to have declared.
        /// See this StackOverflow link for more:
        /// http://stackoverflow.com/questions/1334270/most-simple-correct-c-sharp-double-checked-locking
        /// </summary>
        private static volatile bool _configured;
        /// <summary>
        /// Guards the body of GetInitialConfiguration so that only one thread builds the shared
        /// configuration.
        /// </summary>
        private static readonly Object _initLock = new Object();
        /// <summary>
        /// Replaced at every BeginRequest and read by the later events of the same request; it
        /// stays null until the first BeginRequest on this instance, and the CPM header methods
        /// check for that null.
        /// </summary>
        private ResponseAnalysisHandler _responseAnalysisHandler;

        /// <summary>
        /// Holds the process-wide config and policy, the archived flag and the Application object;
        /// it is filled by GetInitialConfiguration and read by every event handler.
        /// </summary>
        private static readonly WebModuleShared webModuleShared = new WebModuleShared();

        /// <summary>
        /// The HttpApplication passed to the Init method is how we register our event handlers.
        /// We learn a lot about the system from the HttpRuntime static methods, we get a lot from the HttpApplication event args,
        /// but there are a smattering of methods we need to call on the HttpContext, which comes from the HttpApplication.Context object.
        /// </summary>
        /// <param name="context"></param>
        public void Init(HttpApplication context)
        {
            // Runs on every Init, but only the first caller does any work; it must come first so
            // that IsArchived and ConfigAndPolicy are populated before they are checked below.
            GetInitialConfiguration();
            // An archived application gets no event handlers, so the module does nothing for its
            // requests.
            if (webModuleShared.IsArchived)
                return;

            var configAndPolicy = webModuleShared.ConfigAndPolicy;
            var config = configAndPolicy?.Config;

            // The request handlers read ConfigAndPolicy.Config without null checks, so they are
            // attached only when a config exists.
            if (config != null)
            {
                Logging.LogDebug("Hooking request Begin/End for CLR4 instrumentation/monitor mode. ");
                context.BeginRequest += context_BeginRequest;
                context.PreSendRequestContent += context_PreSendRequestContent;
                context.PostMapRequestHandler += context_PostMapRequestHandler;

                // A null Defend section counts as disabled, so the block check and user-name
                // capture are attached only in defend mode.
                if (config.Defend?.Enabled ?? false)
                {
                    context.PreRequestHandlerExecute += Context_PreRequestHandlerExecuteMonitor;
                    context.PostAuthenticateRequest += Context_PostAuthenticateRequest;
                }

                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            }
        }

        /// <summary>
        /// Gets a list of technologies and their route analyzers, and registers each one with the RouteAnalyzerManager.
        /// </summary>
        private static void InitializeRouteManager()
        {
            // Each technology name maps to one analyzer; a name matching no case falls to default
            // and adds nothing, and a repeated name would add a second analyzer of the same kind.
            var technologies = RouteAnalyzerManager.RetrieveTechnologies();
            var routeAnalyzers = new List<IRouteAnalyzer>();

            foreach (var technology in technologies)
            {
                Logging.DebugLog(LoggingLevel.Trace, () => $"Coverage - technology found: {technology}");
                switch (technology)
                {
                    case "ASP.NET MVC":
                        var mvcRouteAnalyzer = new MvcRouteAnalyzer();
                        routeAnalyzers.Add(mvcRouteAnalyzer);
                        break;
                    case "ASP.NET Web Api":
                        var webApiRouteAnalyzer = new WebApiRouteAnalyzer();
                        routeAnalyzers.Add(webApiRouteAnalyzer);
                        break;
                    case "ASP.NET Web Forms":
                        var webFormsRouteAnalyzer = new WebFormsRouteAnalyzer();
                        routeAnalyzers.Add(webFormsRouteAnalyzer);
                        break;
                    case "WCF Service":
                        var wcfRouteAnalyzer = new WcfRouteAnalyzer();
                        routeAnalyzers.Add(wcfRouteAnalyzer);
                        break;
                    case "ASMX Web Service":
                        var asmxRouteAnalyzer = new AsmxRouteAnalyzer();
                        routeAnalyzers.Add(asmxRouteAnalyzer);
                        break;
                    default:
                        break;
                }
            }

            // Called even when no technology matched, in which case the manager receives an empty
            // list.
            RouteAnalyzerManager.Init(routeAnalyzers);
        }

        private void Context_PreRequestHandlerExecuteMonitor(object sender, EventArgs e)
        {
            // Before the page or handler runs, raises any block decision already recorded for this
            // request, so a blocked request never reaches application code.
            EventControllerCommon.ThrowPendingBlockExceptionIfExists();
        }

        private void Context_PostAuthenticateRequest(object sender, EventArgs e)
        {
            // Every step is null-conditional, so an anonymous or missing user yields null and the
            // method returns without changes.
            string userName = ((HttpApplication)sender)?.Context?.User?.Identity?.Name;

            if (string.IsNullOrEmpty(userName)) return;

            // The name is recorded only when RASP has a context for the current request; it is
            // then copied to both that context and the request's analysis handler.
            if (RaspManager.Instance?.CurrentContext != null)
            {
                RaspManager.Instance.CurrentContext.UserName = userName;
                _responseAnalysisHandler.SetUserName(userName);
            }
        }

        /// <summary>
        /// Harvest configuration exactly once (per HTTP worker process)
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        private static void GetInitialConfiguration()
        {
            // only do this once (per HTTP module)
            if (_configured) { return; }

            // Double-checked locking: the unlocked check above is the fast path once configured,
            // and the check inside the lock stops a second thread that waited here from
            // configuring again.
            lock(_initLock)
            {
                // if the HTTP module is setup in multiple AppDomains (or what is commonly a separate HTTP worker
                // process), then each instance of the HttpModule gets it's own configuration to work with
                if(_configured) { return; }

                try
                {
                    // Must run before Initialize below; in the Azure path it replaces
                    // CoreConfig.Instance, whose LogLevel is read next, with Information used when
                    // there is no instance.
                    InitializeMessageClient();

                    webModuleShared.Initialize(
                        HttpRuntime.TargetFramework,
                        HttpRuntime.IISVersion.ToString(),
                        CoreConfig.Instance?.LogLevel ?? LoggingLevel.Information);

                    // tell event controller if this is archived or not
                    EventControllerCommon.IsArchived = webModuleShared.IsArchived;

                    // When the application is archived or has no config, none of the sensors or
                    // jobs are set up, and only IsAppDomainSetup is set below.
                    if (!webModuleShared.IsArchived && webModuleShared.ConfigAndPolicy?.Config != null)
                    {
                        var config = webModuleShared.ConfigAndPolicy.Config;
                        ApplicationActivityTracker.Initialize(
                            new DataStructureFactory(),
                            HttpRuntime.AppDomainAppPath);

                        RaspManager.Configure(
                            config.Defend,
                            EventControllerCommon.AppCreationSettings,
                            config.CustomProperties,
                            config.SearcherSettings,
                            new DataStructureFactory(),
                            new MemoryCacheAnalysisCache());

                        // The flag is true only for a present key whose value lower-cases to
                        // "true": "True" or "TRUE" enable it, while "yes", "1" or a missing key
                        // leave it false.
                        bool logHeaderFindings =
                            config.CustomProperties != null &&
                            config.CustomProperties.ContainsKey("Telrario.Assess.Log.HeaderFindings") &&
                            config.CustomProperties["Telrario.Assess.Log.HeaderFindings"].ToLower() == "true";

                        EventControllerCommon.LogAssessFindingsInHeader = logHeaderFindings;

                        if (logHeaderFindings)
                        {
                            Logging.LogDebug("Findings will be written to the response header");
                        }

                        // Activity-only mode: with assessment off, Defend off or null, and
                        // inventory reporting on, the lighter activity controller is used; any
                        // other combination, including all three off, goes to profiling.
                        if(!config.Assessment.Enabled && !(config.Defend?.Enabled ?? false) && config.Inventory.ReportActivity)
                        {
                            EvraRel.EventController.InitializeForActivity(new DataStructureFactory(), config);
                        }
                        else
                        {
                            Logging.LogDebug("Using Profiling based instrumentation data flow analysis.");
                            EvraRel.EventController.InitializeWithProfiling(webModuleShared.ConfigAndPolicy);
                        }

                        if (EventControllerCommon.SensorConfig.RouteDiscoveryEnabled)
                        {
                            InitializeRouteManager();
                        }

                        // assign this AssessmentSensor's Application singleton
                        EventControllerCommon.Application = webModuleShared.Application;

                        // The exports manager is initialized before the job list below, which
                        // takes a job from ProfilerExportsManager.Instance.
                        ProfilerExportsManager.Initialize(config);

                        // Background jobs are queued only when at least one feature reports data;
                        // with all three features off, the thread below still starts, with only
                        // the assessment jobs if any.
                        if (config.Assessment.Enabled || config.Inventory.ReportActivity || (config.Defend?.Enabled ?? false))
                        {
                            SensorBackgroundThread.AddJob(MessageQueue.GetSendMessageJob());
                            SensorBackgroundThread.AddJob(SendApplicationActivityJob.CreateSendActivityJob(config.CustomProperties));
                            SensorBackgroundThread.AddJob(ProfilerExportsManager.Instance.CreateGetLibrariesFromProfilerJob());
                            SensorBackgroundThread.AddJob(SendApplicationUpdateJob.CreateSendApplicationUpdateJob());
                            SensorBackgroundThread.AddJob(ConfigManager.GetConfigCheckJob());

                            // On Azure, server activity jobs and log maintenance replace the
                            // remote status job used elsewhere.
                            if (AzureEnvironment.Instance?.ServerInfo != null)
                            {
                                SensorBackgroundThread.AddJob(SendServerActivityJob.CreateServerActivityJob(config.CustomProperties));
                                AzureEnvironment.Instance.StartLogMaintenance(Logging.LogDirectory);
                            }
                            else
                            {
                                SensorBackgroundThread.AddJob(SendRemoteStatusJob.CreateRemoteStatusJob(config.CustomProperties));
                            }
                        }

                        if (config.Assessment.Enabled)
                        {
                            // The cache receives the configured retain time and purge interval and
                            // is started before it is published through EventControllerCommon, so
                            // readers never see an unstarted cache.
                            var findingCache = new FindingHashTable(
                                    new ConcurrentDictionaryWrapper<long, DateTime>(),
                                    config.FindingCacheRetainTime,
                                    config.FindingCachePurgeInterval);

                            findingCache.Start();
                            EventControllerCommon.FindingCache = findingCache;

                            SensorBackgroundThread.AddJob(SendPotentialControlsJob.
                                CreateSendDiscoveredControlsJob(config.CustomProperties));
                        }

                        // Started only after every job has been added for this configuration.
                        SensorBackgroundThread.StartThread();
                    }

                    // The value is read back right after it is set; if it did not hold, the
                    // exception goes to the catch below, which marks the domain as not set up.
                    EventControllerCommon.IsAppDomainSetup = true;

                    // if setting IsAppDomainSetup did not take, then we should alert the user. Still allow traffic to flow
                    if (!EventControllerCommon.IsAppDomainSetup)
                    {
                        throw new MissingFieldException("Could not set EventControllerCommon IsAppDomainSetup field. This application will not be analyzed.");
                    }

                    Logging.LogAlways(LoggingLevel.Information, "ResponseModule completed configuration and the AppDomain is setup for Telrario instrumentation.");
                }
                catch (Exception e)
                {
                    //if anything failed stop the show
                    Logging.LogError("Error initializing HttpModule. Application will not be analyzed. Error:{0}. StackTrace:{1}", e.Message, e.StackTrace);
                    // A failure only changes these EventControllerCommon flags; webModuleShared
                    // keeps whatever IsArchived and Config it had, and those are what Init checks.
                    EventControllerCommon.IsAppDomainSetup = false;
                    EventControllerCommon.IsArchived = true;
                }
                finally
                {
                    // ensure we only attempt to build the configuration exactly once per process
                    _configured = true;
                }
            }
        }

        private static void InitializeMessageClient()
        {
            // Azure is detected by a non-empty WEBSITE_SITE_NAME; AzureDev set to exactly "1"
            // takes the same path for local runs.
            bool isAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));

            bool isAzureDev = Environment.GetEnvironmentVariable("AzureDev") == "1";

            if (isAzure || isAzureDev)
            {
                AzureConfigSource azureConfigSource = new AzureConfigSource(new AzureDefaultConfigValues());

                // Replaces the global CoreConfig with one read from the Azure source;
                // GetInitialConfiguration later reads its LogLevel.
                CoreConfig.Instance = new CoreConfig(azureConfigSource);

                // special case for custom property, Azure might have it but the CoreConfig object
                // doesn't, so pass it in.
                if(azureConfigSource.Values.HasValueForSetting("Telrario.Assess.Log.HeaderFindings"))
                {
                    // Copies the header-findings setting into CustomProperties, overwriting any
                    // value already there.
                    CoreConfig.Instance.CustomProperties["Telrario.Assess.Log.HeaderFindings"] =
                        azureConfigSource.Values.GetConfigValue("Telrario.Assess.Log.HeaderFindings");
                }

                string executablePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string applicationVirtualPath = HttpRuntime.AppDomainAppVirtualPath;
                string applicationPath = HttpRuntime.AppDomainAppPath;
                // The environment variable wins; SiteNameUtil is used only when the variable is
                // unset.
                string siteName = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")
                                  ?? SiteNameUtil.GetSiteName();
                string appDomainName = AppDomain.CurrentDomain.FriendlyName;

                AppInfo appInfo = new AppInfo(executablePath, applicationVirtualPath, applicationPath, siteName,
                    appDomainName);

                AzureEnvironment.Initialize(CoreConfig.Instance, appInfo);

                try
                {
                    // A failure here is logged at Information level and swallowed, so
                    // configuration continues without an initialized message client on this path.
                    MessageClient.Initialize(new AzureMessageClient(CoreConfig.Instance.TeamServer.ShouldConnect));
                }
                catch (Exception ex)
                {
                    Logging.LogEvent(LoggingLevel.Information, $"Error initializing Azure Message client: {ex}");
                }
            }
            else
            {
                // Outside Azure, messages go through the named-pipe client.
                MessageClient.Initialize(new NamedPipeMessageClient());
            }
        }

        /// <summary>
        /// The start of the request
        /// </summary>
        /// <remarks>
        /// NOTES:
        ///     -Request starts here
        /// </remarks>
        private void context_BeginRequest(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;

            var context = app.Context;

            var configAndPolicy = webModuleShared.ConfigAndPolicy;
            // No null check: this handler is attached only when Init saw a non-null Config.
            var config = configAndPolicy.Config;

            var isAssessmentEnabled = config.Assessment.Enabled;
            var isMonitorEnabled = config.Defend?.Enabled ?? false;

            try
            {
                // All handler work runs inside a ScopeHelper created with the assessment flag, and
                // the scope is disposed on exit even when an exception is thrown.
                using (new ScopeHelper(isAssessmentEnabled))
                {
                    // A new handler per request; later events of this request reach it through the
                    // instance field.
                    _responseAnalysisHandler = new ResponseAnalysisHandler();

                    // RequestBegin decides whether the request is analyzed at all; the header
                    // buffering and RASP start below run only when it returns true.
                    var result = _responseAnalysisHandler.RequestBegin(context, webModuleShared);

                    if (result.ShouldAnalyzeRequest)
                    {
                        if (EventControllerCommon.LogAssessFindingsInHeader)
                        {
                            // Buffering holds the body back, so findings can still be added as
                            // headers before the first bytes are sent.
                            context.Response.BufferOutput = true;
                        }

                        if (isMonitorEnabled)
                        {
                            // Uses RequestContext.Current, which must have been set up for this
                            // request by RequestBegin above.
                            RaspManager.Instance.OnRequestStart(RequestContext.Current);
                        }
                    }
                }
            }
            catch (AttackBlockedException)
            {
                // Block exceptions are rethrown so the pipeline stops the request; any other
                // exception is only logged, so a sensor fault never fails the request.
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError("Unhandled exception in context_RequestBegin - {0}", ex.ToString());
            }
        }

        /// <remarks>
        /// NOTES:
        ///     -Before response data goes back to client(browser) over the wire
        /// </remarks>
        private void context_PreSendRequestContent(object sender, EventArgs e)
        {
            try
            {
                bool isAssessmentEnabled = webModuleShared.ConfigAndPolicy.Config.Assessment.Enabled;
                var app = (HttpApplication)sender;
                using (new ScopeHelper(isAssessmentEnabled))
                {
                    // Uses the handler created in BeginRequest; a null handler causes an exception
                    // that is logged by the general catch below.
                    _responseAnalysisHandler.PreSendContent(app.Context);
                }
            }
            catch (AttackBlockedException)
            {
                // As in BeginRequest, a block is rethrown and any other error is logged and
                // swallowed.
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError($"Unhandled exception in context_RequestEnd - {ex}");
            }
        }

        private void context_PostMapRequestHandler(object sender, EventArgs e)
        {
            var app = (HttpApplication)sender;
            // Runs after ASP.NET picks the handler, so the platform is chosen from the real
            // handler for the request.
            AspNetPlatform.SetBasedOnRequestHandler(app.Context.CurrentHandler);
            Logging.DebugLog(LoggingLevel.Debug, () => $"TelrarioResponseModule4.PostMapRequestHandler.  CurrentHandler: {app.Context.CurrentHandler}");
        }

        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // The thread is stopped first, then the finding cache is disposed; the cache is null
            // when assessment was never enabled, hence the null-conditional call.
            SensorBackgroundThread.StopThread();
            EventControllerCommon.FindingCache?.Dispose();
        }

        /// <summary>
        /// Nothing per instance to release; the shared resources are torn down when the AppDomain
        /// unloads instead.
        /// </summary>
        public void Dispose()
        {
            // Nothing per instance to release: the shared finding cache is process-wide and is
            // disposed when the AppDomain unloads.
        }

        /// <summary>
        /// Resolved once from the type of the first item seen and then reused for every later call
        /// and item, so all items are expected to share that type.
        /// </summary>
        private static PropertyInfo _cpmResponseHeaderGetName = null;
        private static PropertyInfo _cpmResponseHeaderGetValue = null;

        /// <summary>
        /// Serializes flags indicating the presence of any of the CPM Response headers of interest.
        /// </summary>
        public static void GenerateResponseHeaders(ArrayList arrayList, HttpContext context)
        {
            try
            {
                // Looked up by the registered module name "TelrarioResponseModule"; if the module
                // is registered under another name or type, the lookup yields null and only an
                // error is logged.
                var telrarioModule =
                    context.ApplicationInstance.Modules["TelrarioResponseModule"] as TelrarioResponseModule4;

                if (telrarioModule != null)
                {
                    foreach (var obj in arrayList)
                    {
                        if(_cpmResponseHeaderGetName == null)
                        {
                            var objType = obj.GetType();
                            // Includes non-public properties, so headers whose Name and Value are
                            // internal are still read.
                            _cpmResponseHeaderGetName = objType.GetProperty("Name",
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                            _cpmResponseHeaderGetValue = objType.GetProperty("Value",
                                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        }

                        if (obj != null)
                        {
                            // The "as string" cast turns a non-string value into null, and that
                            // null is passed on as the header name or value.
                            string headerName = _cpmResponseHeaderGetName.GetValue(obj, null) as string;
                            string headerValue = _cpmResponseHeaderGetValue.GetValue(obj, null) as string;

                            telrarioModule.AddCpmHeader(headerName, headerValue);
                        }
                    }

                    // Called only after every header in the list has been added, so the handler
                    // sees the full set.
                    telrarioModule.SendHeadersIfReady(context);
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
            catch (Exception e)
            {
                // Any other failure is logged with its stack trace and swallowed, so header
                // generation never breaks the response.
                Logging.LogError("Error in GenerateHeaders. Error:{0} StackTrace:{1}", e.Message, e.StackTrace);
            }
        }

        public void AddCpmHeader(string headerName, string headerValue)
        {
            Logging.Log(LoggingLevel.Trace, () => $"{nameof(TelrarioResponseModule4)}.{nameof(AddCpmHeader)}: - {headerName}: {headerValue}");
            // Does nothing when no request has begun on this instance.
            _responseAnalysisHandler?.CpmHeaders_Add(headerName, headerValue);
        }

        public void SendHeadersIfReady(HttpContext context)
        {
            using (new ScopeHelper(webModuleShared.ConfigAndPolicy.Config.Assessment.Enabled))
            {
                Logging.Log(LoggingLevel.Trace, () => $"{nameof(TelrarioResponseModule4)}.{nameof(SendHeadersIfReady)} - {context.Request.PhysicalApplicationPath}");
                // Marks the CPM header set as complete for the current handler, inside the same
                // assessment scope that the other events use.
                _responseAnalysisHandler?.CpmHeaders_Complete();
            }
        }
    }
}
