/*
 * Attaches handlers to an HttpApplication's BeginRequest, PostMapRequestHandler and a request-end
 * event, and each handler passes the current request to the pipeline module. BeginRequest opens a
 * logging correlation scope stored under the current correlation id, and EndRequest disposes it
 * through the same id in a finally block, so the two handlers work as a pair. Whether assess
 * scopes are enabled comes from "assess.enable", read at construction and again whenever a config
 * change reports that key. A disable request sets a flag that makes every handler return at once.
 * The handlers stay attached to the application, and Dispose only unsubscribes from the config and
 * disable events.
 */
using System;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using NLog;
using DalteNo;
using DalteNo.Processing;
using DisableAgentEventArgs = DalteNo.Processing.DisableAgentEventArgs;

namespace LanlaTra.AspNet.Framework.Pipeline
{
    public class AspNetPipelineHooks : IAspNetPipelineHooks, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AspNetPipelineHooks));


        /// <summary>
        /// Cached value of "assess.enable" that is passed to StartScope on every begin and end
        /// request; only Configure writes it.
        /// </summary>
        private bool _assessEnabled;
        private bool _disposed = false;
        /// <summary>
        /// Starts true and is only ever set to false, by the disable event; nothing in this class
        /// sets it back.
        /// </summary>
        private bool _enabled = true;

        private readonly IConfiguration _config;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IPropagatorScope _propagatorScope;
        private readonly IPipelineHttpModule _pipelineHttpModule;
        private readonly SensorsInitState _sensorState;
        private readonly IDisableAgentPublisher _disableAgentPublisher;
        private readonly ILoggingScopeManager _loggingScopeManager;

        public AspNetPipelineHooks(IConfiguration config,
            IAssessScopeHelper assessScopeHelper,
            IPropagatorScope propagatorScope,
            IPipelineHttpModule pipelineHttpModule,
            SensorsInitState sensorState,
            IDisableAgentPublisher disableAgentPublisher,
            ILoggingScopeManager loggingScopeManager)
        {
            _config = config;
            // Configure reads only _config, so it can run before the other fields are assigned and
            // before the change subscription, giving _assessEnabled a value from the start.
            Configure();
            _config.ConfigChanged += OnConfigChanged;
            _assessScopeHelper = assessScopeHelper;
            _propagatorScope = propagatorScope;
            _pipelineHttpModule = pipelineHttpModule;
            _sensorState = sensorState;
            _disableAgentPublisher = disableAgentPublisher;
            _loggingScopeManager = loggingScopeManager;
            // Removed again in Dispose(true), together with the ConfigChanged subscription.
            _disableAgentPublisher.AgentDisableRequested += DisableAgentEventOnAgentDisableRequested;
        }

        private void DisableAgentEventOnAgentDisableRequested(object sender, DisableAgentEventArgs e)
        {
            Logger.Debug(() => $"Removing hooks because: {e.Reason}");
            // The handlers are not detached from the HttpApplication here; each one checks this
            // flag and returns.
            _enabled = false;
        }

        private void Configure()
        {
            _assessEnabled = _config.GetBoolValue("assess.enable");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other key are ignored, so the cached flag is only refreshed when
            // "assess.enable" is among the changed keys.
            if(e.ChangedContainsAny(new[] { "assess.enable" }))
            {
                Configure();
            }
        }
        
        public void HookEvents(HttpApplication httpApplication)
        {
            //If we shouldn't hook - don't hook
            if (_sensorState.ShouldIgnoreApplication)
            {
                // Nothing is attached in this case, so none of the request handlers ever run for
                // this application.
                return;
            }

            Logger.Debug(() => "Hooking ASP.NET pipeline events for request begin and end.");

            httpApplication.BeginRequest += BeginRequest;

            httpApplication.PostMapRequestHandler += RequestMapped;

            HookRequestEnd(httpApplication);
        }

        private void HookRequestEnd(HttpApplication httpApplication)
        {
            // The setting is read once, when the events are hooked, and later config changes do
            // not move the handler. When true, the end handler is attached to EndRequest;
            // otherwise to PreSendRequestContent.
            if (_config.GetBoolValue("agent.dotnet.restore_error_handling_after_sending_headers_behavior"))
            {
                httpApplication.EndRequest += EndRequest;
                Logger.Info(() => "Workaround 'restore_error_handling_after_sending_headers_behavior' is now enabled.");
            }
            else
            {
                httpApplication.PreSendRequestContent += EndRequest;
            }
        }

        private void BeginRequest(object sender, EventArgs e)
        {
            if (!_enabled) return;
            // Start a correlation scope
            var loggingCorrelationScope = LoggingContext.CreateCorrelationScope();
            // The scope is keyed by the current correlation id; EndRequest's finally disposes it
            // by the same key.
            _loggingScopeManager.Add(CorrelationIdContext.Current, loggingCorrelationScope);

            var currentContext = ((HttpApplication)sender).Context;

            try
            {
                // Both scopes are disposed before any catch block runs, so the pipeline call
                // always runs inside them and never outlives them.
                using (var assessScope = _assessScopeHelper.StartScope(_assessEnabled))
                using (var securityScope = new ProtectScopeHelper())
                {
                    _pipelineHttpModule.BeginRequest(currentContext.Request,
                        new HttpContextWrapper(currentContext));
                }
            }
            catch (AttackBlockedException)
            {
                Logger.Debug(() => "An attack blocked exception was throw while executing the " +
                                   "BeginRequest event. This is informative only, no action is required.");
                // AttackBlockedException and HttpRequestValidationException are rethrown so the
                // application's pipeline sees them; any other exception is logged and swallowed
                // and the request goes on.
                throw;
            }
            catch (HttpRequestValidationException exception)
            {
                Logger.Debug($"Input validation exception in {nameof(BeginRequest)} - {exception}");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Unhandled exception in BeginRequest.");
            }
        }

        private void RequestMapped(object sender, EventArgs e)
        {
            if (!_enabled) return;
            var currentContext = ((HttpApplication)sender).Context;

            var handler = currentContext.CurrentHandler;

            // No handler was mapped for this request, so there is nothing to pass to the module.
            if (handler == null)
            {
                return;
            }

            try
            {
                _pipelineHttpModule.RequestMapped(handler);
            }
            catch (HttpRequestValidationException exception)
            {
                Logger.Debug($"Input validation exception in {nameof(RequestMapped)} - {exception}");
                throw;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Unhandled exception in RequestMapped.");
                // The URL is read through Request.Unvalidated, so logging it does not itself run
                // ASP.NET request validation.
                Logger.Trace($"URL for Unhandled exception in RequestMapped was: {currentContext.Request.Unvalidated.RawUrl}.");
            }
        }

        private void EndRequest(object sender, EventArgs e)
        {
            if (!_enabled) return;
            var currentContext = ((HttpApplication)sender).Context;

            try
            {
                using (var assessScope = _assessScopeHelper.StartScope(_assessEnabled))
                using (var securityScope = new ProtectScopeHelper())
                {
                    _pipelineHttpModule.EndRequest(currentContext.Request,
                        new HttpContextWrapper(currentContext));
                }
            }
            catch (Exception exception)
            {
                // Unlike BeginRequest, every exception is swallowed here and none is rethrown.
                Logger.Error(exception, "Unhandled exception in EndRequest.");
            }
            finally
            {
                // Reset correlation scope
                _loggingScopeManager.DisposeOf(CorrelationIdContext.Current);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once the first call has set the flag.
            if (_disposed)
                return;
                 
            if (disposing)
            {
                _config.ConfigChanged -= OnConfigChanged;
                _disableAgentPublisher.AgentDisableRequested -= DisableAgentEventOnAgentDisableRequested;
            }
               
            _disposed = true;
        }
    }
}
