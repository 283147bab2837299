using LanlaTra.Sensors;

using DalteNo.CommonConfig;
using DalteNo.Utilities;

using LanlaTra.Plugins.Rasp;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.Scratch;

using DryIoc;

using System;
using System.Collections;
using System.Reflection;
using System.Security.Permissions;
using System.Web;

namespace LanlaTra.WebModule
{
    /// <summary>
    /// Base class for IHttpModules that use the IIS7 event pipeline.  Since these events occur on ASP.NET threads, we can
    /// get the HttpContext as part of BeginRequest so don't need the cross-reference of one event handler to stash the HttpContext
    /// for another event handler to use later.
    /// </summary>
    public abstract class BaseTelrarioResponseModule : IHttpModule, IDisposable
    {
        private ResponseAnalysisHandler _responseAnalysisHandler;
        private static PropertyInfo _cpmResponseHeaderGetName;
        private static PropertyInfo _cpmResponseHeaderGetValue;

        public enum ClrType
        {
            Clr2,
            Clr4
        };
        private readonly ClrType _clrType;

        protected abstract TelrarioModuleInstance Instance { get; set; }

        public abstract void Init(HttpApplication context);

        protected BaseTelrarioResponseModule(ClrType clrType)
        {
            _clrType = clrType;
        }

        /// <summary>
        /// EnvironmentPermission is to allow us to fetch a static property for the Runtime version string.
        /// </summary>
        /// <param name="context"></param>
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        protected void HookEvents(HttpApplication context)
        {
            // Applications flagged to be ignored get no handlers at all, including the unload
            // hook.
            if (!Instance.SensorState.ShouldIgnoreApplication)
            {
                Logging.LogDebug("Hooking request Begin/End for " + _clrType + " instrumentation/monitor mode.");

                context.BeginRequest += Context_BeginRequest;
                context.PreSendRequestContent += Context_PreSendRequestContent;
                context.PostMapRequestHandler += Context_PostMapRequestHandler;

                // On Block type MVC Actions we interupt the pipeline before ActionResult is processed (ie just before return statement) so a HuntCause is not called.
                var config = Instance.Config;
                // The protect setting is read only once at hook time; enabling protect later does
                // not add this handler.
                if (config.GetBoolValue("protect.enable"))
                {
                    context.PreRequestHandlerExecute += Context_PreRequestHandlerExecuteMonitor;
                }

                // this is not part of the pipeline.
                // It is an effort to gracefully shutdown our worker thread on the dll unload event
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            }
        }

        /// <summary>
        /// Starts response analysis for each request and, when protect is on, RASP tracking for
        /// analyzed requests.
        /// </summary>
        private void Context_BeginRequest(object sender, EventArgs e)
        {
            var context = ((HttpApplication)sender).Context;

            bool isAssessEnabled = Instance.Config.GetBoolValue("assess.enable");
            bool isProtectEnabled = Instance.Config.GetBoolValue("protect.enable");
            try
            {
                using (new ScopeHelper(Instance.Context.Assess, isAssessEnabled))
                {
                    ApplicationActivityTracker.Instance.RecordRequestStart();

                    // Stored in an instance field that later events reuse, so PreSendContent and
                    // header handling act on the handler resolved here.
                    _responseAnalysisHandler = DependencyInjection.Container.Resolve<ResponseAnalysisHandler>();
                    var analysisResults = _responseAnalysisHandler.RequestBegin(context, Instance.SensorState.Application.RealAppName);
                    if (analysisResults.ShouldAnalyzeRequest)
                    {
                        if (Instance.SensorState.LogAssessFindingsInHeader)
                        {
                            // Buffering lets findings be written into response headers before the
                            // body is flushed.
                            context.Response.BufferOutput = true;
                        }

                        if (isProtectEnabled)
                        {
                            RaspManager.Instance.OnRequestStart(Instance.Context.Request.Current);
                        }
                    }
                }
            }
            catch (AttackBlockedException)
            {
                Logging.LogDebug("An attack blocked exception was throw while executing the Context_BeginRequest hook. This is informative only, no action is required.");
                // Block exceptions are rethrown so the block takes effect; any other failure is
                // logged and the request proceeds unanalyzed.
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError($"Unhandled exception in Context_BeginRequest - {ex}");
            }
        }


        /// <summary>
        /// Hands the response to the response analysis handler before its content is sent.
        /// </summary>
        /// <param name="sender">Event Source</param>
        /// <param name="e">Event args</param>
        private void Context_PreSendRequestContent(object sender, EventArgs e)
        {
            try
            {
                bool isAssessEnabled = Instance.Config.GetBoolValue("assess.enable");
                var context = (HttpApplication)sender;
                using (new ScopeHelper(Instance.Context.Assess, isAssessEnabled))
                {
                    // Null when BeginRequest failed before resolving the handler, in which case
                    // nothing is analyzed.
                    _responseAnalysisHandler?.PreSendContent(context.Context);
                }
            }
            catch (AttackBlockedException)
            {
                // Rethrown so a block raised during content inspection still stops the response.
                throw;
            }
            catch (Exception ex)
            {
                Logging.LogError($"Unhandled exception in context_RequestEnd - {ex}");
            }
        }

        /// <summary>
        /// PreRequestHandlerMonitor
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">EventArgs</param>
        private void Context_PreRequestHandlerExecuteMonitor(object sender, EventArgs e)
        {
            // Throws a block recorded earlier in the request before the handler runs, so a blocked
            // action never executes.
            var aspNetReqContext = Instance.Context.Request.Current;
            if (aspNetReqContext?.DefendContext?.PendingBlockException != null)
            {
                Logging.LogVerbose($"Detected pending block exception in PreRequestHandlerExecute: {aspNetReqContext.DefendContext.PendingBlockException}");
                throw aspNetReqContext.DefendContext.PendingBlockException;
            }
        }

        private void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // Stops the background worker when the AppDomain unloads, since IIS recycles do not go
            // through request events.
            SensorBackgroundThread.StopThread();
            Instance.SensorState?.FindingCache?.Dispose();
        }

        /// <summary>
        /// Sets the platform of the current request based on the mapped request handler.
        /// </summary>
        /// <param name="sender">Event Source</param>
        /// <param name="e">Event args</param>
        private void Context_PostMapRequestHandler(object sender, EventArgs e)
        {
            AspNetPlatform.SetBasedOnRequestHandler(((HttpApplication)sender).Context.CurrentHandler, Instance.Context.Request);
        }

        /// <summary>
        /// Generates the headers and adds them to the response object.
        /// </summary>
        /// <param name="arrayList"></param>
        /// <param name="context"></param>
        /// <param name="responseMod"></param>
        public static void GenerateResponseHeaders(ArrayList arrayList, HttpContext context, BaseTelrarioResponseModule responseMod)
        {
            bool _isAssessEnabled = Config.Instance.GetBoolValue("assess.enable");
            foreach (var responseHeader in arrayList)
            {
                if (responseHeader != null)
                {
                    // Reflection calls on these properties are expensive, so let's try to cache them
                    if (_cpmResponseHeaderGetName == null)
                    {
                        Type cpmResponseHeaderType = responseHeader.GetType();
                        _cpmResponseHeaderGetName = cpmResponseHeaderType.GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        _cpmResponseHeaderGetValue = cpmResponseHeaderType.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    // If either property is missing, no headers are added, but completion is still
                    // signalled.
                    if (_cpmResponseHeaderGetName != null && _cpmResponseHeaderGetValue != null)
                    {
                        // Get the string version of these objects
                        string cpmResponseHeaderName = _cpmResponseHeaderGetName.GetValue(responseHeader, null) as string;
                        string cpmResponseHeaderValue = _cpmResponseHeaderGetValue.GetValue(responseHeader, null) as string;
                        responseMod.AddCpmHeader(cpmResponseHeaderName, cpmResponseHeaderValue);
                    }
                }
            }
            responseMod.SendHeadersIfReady(context, _isAssessEnabled);
        }

        /// <summary>
        /// Add a CPM header to the Telrario collection.
        /// </summary>
        /// <param name="headerName">the name of the header</param>
        /// <param name="headerValue">the value of the header</param>
        private void AddCpmHeader(string headerName, string headerValue)
        {
            Logging.Log(LoggingLevel.Debug, () => nameof(BaseTelrarioResponseModule) + "." + nameof(AddCpmHeader) + ": - " + headerName + ": " + headerValue);
            _responseAnalysisHandler?.CpmHeaders_Add(headerName, headerValue);
        }

        /// <summary>
        /// Send the headers to the response object if the HttpContext is ready (i.e. headers not sent, etc.)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="assessmentEnabled"></param>
        private void SendHeadersIfReady(HttpContext context, bool assessmentEnabled)
        {
            using (new ScopeHelper(Instance.Context.Assess, assessmentEnabled))
            {
                Logging.Log(LoggingLevel.Debug, () => $"{nameof(BaseTelrarioResponseModule)}.{nameof(SendHeadersIfReady)} - " + context.Request.PhysicalApplicationPath);
                _responseAnalysisHandler?.CpmHeaders_Complete();
            }
        }

        public void Dispose()
        {
            // Nothing per instance to release: the shared finding cache is process-wide and is
            // disposed when the AppDomain unloads.
        }
    }
}
