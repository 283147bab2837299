using DalteNo.CommonConfig;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.RequestTracker.Models;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Jobs;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors;
using LanlaTraNetFramework.Sensors.DataFlow.Protect;
using System;
using System.Collections;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Permissions;
using System.Web;
using static DalteNo.Logs.Logging;

namespace LanlaTraNetFramework.WebModule
{
    /// <summary>
    /// This class will be added to the AppDomain of WebApp's  as a module.  It responds to
    /// events to collect information about the application.
    /// </summary>
    public abstract class BaseTelrarioResponseModule : IHttpModule, IDisposable
    {
        public enum ClrType { Clr2, Clr4 }

        /// <summary>
        /// This should be the first call to init from the module / app.  We don't have access to
        /// the HttpApplication here, but most WebApp logic will be executed in response to events
        /// captured on that object.
        /// Subclasses should not add anything in addition to this.
        /// </summary>
        /// <param name="context"></param>
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        protected void HookEvents(HttpApplication context)
        {
            // An ignored application gets no hooks at all, so every later handler can assume the
            // agent is active for this application.
            if (Instance.SensorState.ShouldIgnoreApplication)
            {
                // Execution should similar to when the agent is turned off. (no protect)
                // So we don't need to unhook events.
                return;
            }

            LogDebug(() => "Hooking request Begin/End for " + classType + " instrumentation/monitor mode.");

            // BeginRequest creates the per-request analysis handler that the end-of-request and
            // header handlers later read, so it must stay hooked whenever those are.
            context.BeginRequest += Context_BeginRequest;
            context.PostMapRequestHandler += Context_PostMapRequestHandler;

            var restoreErrorHandling = Instance.Config
                .GetBoolValue("agent.dotnet.restore_error_handling_after_sending_headers_behavior");
            // The analysis end step is attached to exactly one event: EndRequest when the
            // workaround setting is on, otherwise PreSendRequestContent. Hooking both would run
            // PreSendContent twice for one request.
            if (restoreErrorHandling)
            {
                context.EndRequest += Context_CpmDataPlaneEnd;
                LogInfo(() => "Workaround 'restore_error_handling_after_sending_headers_behavior' is now enabled.");
            }
            else
            {
                context.PreSendRequestContent += Context_CpmDataPlaneEnd;
            }

            // The pending-block check and the CSRF hooks exist only with protection on; without it
            // _csrfHelper stays null.
            if (Instance.Config.GetBoolValue("protect.enable"))
            {
                context.PreRequestHandlerExecute += Context_PreRequestHandlerExecute;
                context.AcquireRequestState += ContextOnAcquireRequestState;

                _csrfHelper = Instance.CreateCsrfHelper();
            }

            // domain unload event turns off the background thread as a cleanup
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        // The first stage of request handling, captures application requests and headers.
        private void Context_BeginRequest(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;
            bool assessEnabled = Instance.Config.GetBoolValue("assess.enable");
            bool protectionEnabled = Instance.Config.GetBoolValue("protect.enable");

            HttpContext httpContext = context;
            try
            {
                // Assess tracking is scoped only when assess is enabled, so the agent's own work
                // here is not recorded as application data flow.
                using (new ScopeHelper(Instance.Context.Assess, assessEnabled))
                {
                    Instance.ActivityTracker.RecordRequestStart();
                    // One handler per request is kept in an instance field; the header and
                    // end-of-request handlers of this module use whichever handler was set last.
                    _responseAnalysisHandler = Instance.CreateResponseAnalysisHandler();

                    // Info used for our own response analysis and assessment
                    var responseCaptureDecision = _responseAnalysisHandler.BeginRequest(httpContext,
                        Instance.SensorState.Application.RealAppName, Instance.Context.Assess);

                    // Info used for Protection (CSRF protection)
                    var csrfRequestHandler = (NetFrameworkCsrfRequestHandler) Instance.Context.Request.Current
                        ?.CsrfContext?.CsrfRequestHandler;
                    // The CSRF handler receives the same capture decision before the early return
                    // below, so it runs even for requests that are not analyzed.
                    csrfRequestHandler?.BeginRequest(httpContext, responseCaptureDecision, Instance.Context.Assess);

                    // Requests that are not analyzed skip the output buffering and the protect
                    // start below.
                    if (!responseCaptureDecision.ShouldAnalyzeRequest)
                        return;

                    if (Instance.SensorState.LogAssessFindingsInHeader)
                    {
                        // override asp.net's aggressive response buffering by setting this before 
                        // headers or buffer length are read... right now
                        httpContext.Response.BufferOutput = true;
                    }

                    if (protectionEnabled)
                    {
                        Instance.ProtectManager.OnRequestStart(Instance.Context.Request.Current);
                    }
                }
            }
            catch (AttackBlockedException)
            {
                // We expect an attack blocked exception in begin request
                LogDebug(() => "An attack blocked exception was throw while " +
                                "executing the BeginRequest hook. This is informative only, no action is required.");
                // Suppressing this exception in begin request bypasses the fallback break mechanism needed to
                // support the block_at_perimeter rule that reacts to input being received over HTTP, but
                // before it is passed to the implementation layer. 
                // Fall through exceptions to the implementation layer.
                throw;
            }
            catch (Exception ex)
            {
                LogError($"Unhandled exception in Context_BeginRequest - {ex}");
            }
        }

        /// <summary>
        /// This handler happens once the request handler is known for the current request.
        /// </summary>
        private void Context_PostMapRequestHandler(object sender, EventArgs e)
        {
            var app = (HttpApplication) sender;

            AspNetPlatform.SetBasedOnRequestHandler(app.Context.CurrentHandler, Instance.Context.Request,
                Instance.Config);
        }

        /// <summary>
        /// This handler event is raised just before ASP.NET begins executing a handler such as a page or an XML Web service.
        /// </summary>
        private void Context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            var reqContext = Instance.Context.Request.Current;
            // Nothing to do unless an earlier stage left a block exception pending; throwing it
            // here stops the handler before it runs.
            if (reqContext?.ProtectContext?.PendingBlockException == null)
                return;

            DalteNo.Logs.Logging.LogVerbose(() =>
                $"Detected pending block exception in PreRequestHandlerExecute: {reqContext.ProtectContext.PendingBlockException}");
            throw reqContext.ProtectContext.PendingBlockException;
        }

        private void ContextOnAcquireRequestState(object sender, EventArgs e)
        {
            var httpContext = ((HttpApplication) sender).Context;

            ((NetFrameworkCsrfRequestHandler) Instance.Context.Request.Current?.CsrfContext?.CsrfRequestHandler)
                ?.AcquireRequestState(httpContext, Instance.Context.Request.Current, _csrfHelper);
        }

        /// <summary>
        /// This event can occur before or after request headers are sent, our filter should stop working at 
        /// this point.  Important remaining work:
        /// Anything that modifies the HttpResponse must occur before this point
        /// Anything that adds headers to the response must occur before this point
        /// pushes analysis handlers into the http context
        ///
        /// Ideally also:
        ///   Any checking code (cpm, etc) that could DoS the server should be stopped / aborted if possible
        ///	   This is important because most request checking logic will happen once headers are flushed (monitor mode)
        ///	   or after the entire response is buffered (instrumentation mode)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Context_CpmDataPlaneEnd(object sender, EventArgs e)
        {
            try
            {
                bool assessEnabled = Instance.Config.GetBoolValue("assess.enable");

                HttpApplication app = (HttpApplication) sender;

                using (new ScopeHelper(Instance.Context.Assess, assessEnabled))
                {
                    _responseAnalysisHandler?.PreSendContent(app.Context);
                }
            }
            catch (AttackBlockedException)
            {
                throw; // pass through AttackBlockedException
            }
            catch (Exception ex)
            {
                LogError($"Unhandled exception in context_RequestEnd - {ex}");
            }
        }

        // domain unload is used to turn off the background thread as a cleanup
        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            SensorBackgroundThread.StopThread();
        }

        /// <summary>
        /// Reads each header object through reflection on its non-public Name and Value properties,
        /// then marks the header set complete.
        /// </summary>
        public static void GenerateResponseHeaders(ArrayList arrayList, HttpContext context,
            BaseTelrarioResponseModule responseMod, IConfig config)
        {
            var enable = config.GetBoolValue("assess.enable");
            foreach (var obj in arrayList)
            {
                if (obj == null)
                    continue;
                // The PropertyInfo cache is static and filled from the first non-null item, so
                // every later item is assumed to be of the same type. If that type lacks either
                // property, every item is skipped for the whole process.
                if (_nameProp == null)
                {
                    Type type = obj.GetType();
                    _nameProp = type.GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _valueProp = type.GetProperty("Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (_nameProp == null || _valueProp == null)
                    continue;
                // A value that is not a string becomes null through 'as' and is still passed on.
                string name = _nameProp.GetValue(obj, (object[])null) as string;
                string value = _valueProp.GetValue(obj, (object[])null) as string;
                responseMod.AddCpmHeader(name, value);
            }
            // Called even when the list is empty or every item was skipped, so completion is
            // always signalled once per call.
            responseMod.FinishCpmHeaders(context, enable);
        }

        private void AddCpmHeader(string name, string value)
        {
            LogVerbose(() => "BaseTelrarioResponseModule.AddCpmHeader: - " + name + ": " + value);
            _responseAnalysisHandler?.CpmHeaders_Add(name, value);
        }

        private void FinishCpmHeaders(HttpContext httpContext, bool enableAssess)
        {
            using (new ScopeHelper(Instance.Context.Assess, enableAssess))
            {
                LogVerbose(() => "BaseTelrarioResponseModule.SendHeadersIfReady - " +
                                 httpContext.Request.PhysicalApplicationPath);
                _responseAnalysisHandler?.CpmHeaders_Complete();
            }
        }

        public abstract void Init(HttpApplication context);

        public void Dispose()
        {
            // Must implement for IHttpModule, but I don't think I have to do anything now.
        }

        protected BaseTelrarioResponseModule(ClrType clrType)
        {
            classType = clrType;
        }

        protected abstract TelrarioModuleInstance Instance { get; set; }

        private ResponseAnalysisHandler _responseAnalysisHandler;
        private CsrfHelper _csrfHelper;
        /// <summary>
        /// Shared by every module instance and not locked; concurrent first use just resolves the
        /// same properties again.
        /// </summary>
        private static PropertyInfo _nameProp;
        private static PropertyInfo _valueProp;
        private readonly ClrType classType;
    }
}
