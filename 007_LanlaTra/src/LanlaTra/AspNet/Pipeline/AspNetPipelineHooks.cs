/*
 * Attaches handlers to an ASP.NET HttpApplication's begin-request, handler-mapped and
 * end-of-request events and forwards each one to the pipeline module. The constructor subscribes
 * to configuration and disable-agent events: the assess flag is cached and refreshed on change,
 * and a disable request turns every handler into a no-op. BeginRequest opens a correlation logging
 * scope that the end handler disposes of, and the end handler also clears any propagator scope
 * flags left set. Block and request-validation exceptions propagate to ASP.NET, while other
 * failures are logged and swallowed so the request continues.
 */
using System;
using System.Web;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;

namespace LanlaTra.AspNet.Pipeline
{
  public class AspNetPipelineHooks : IAspNetPipelineHooks, IDisposable
  {
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("AspNetPipelineHooks");

    /// <summary>
    /// Cached copy of "assess.enable", read on every request instead of querying configuration;
    /// only Configure writes it.
    /// </summary>
    private bool _assessEnabled;

    private readonly IConfiguration _config;
    private readonly IAssessScopeHelper _assessScopeHelper;
    private readonly IPropagatorScope _propagatorScope;
    private readonly IPipelineHttpModule _pipelineHttpModule;
    private readonly SensorsInitState _sensorState;
    private readonly IDisableAgentPublisher _disableAgentPublisher;
    private readonly ILoggingScopeManager _loggingScopeManager;

    private bool _disposed;

    /// <summary>
    /// Only the disable-agent handler changes this, and only to false. Handlers stay attached
    /// afterwards but return at once.
    /// </summary>
    private bool _enabled = true;

    public AspNetPipelineHooks(IConfiguration config, IAssessScopeHelper assessScopeHelper, IPropagatorScope propagatorScope, IPipelineHttpModule pipelineHttpModule, SensorsInitState sensorState,
                               IDisableAgentPublisher disableAgentPublisher, ILoggingScopeManager loggingScopeManager)
    {
      _config = config;
      _assessScopeHelper = assessScopeHelper;
      _propagatorScope = propagatorScope;
      _pipelineHttpModule = pipelineHttpModule;
      _sensorState = sensorState;
      _disableAgentPublisher = disableAgentPublisher;
      _loggingScopeManager = loggingScopeManager;
      // Both subscriptions are removed in Dispose(true).
      _disableAgentPublisher.AgentDisableRequested += DisableAgentEventOnAgentDisableRequested;
      _config.ConfigChanged += OnConfigChanged;
      // Runs after the subscriptions so the flag has its initial value before any request arrives.
      Configure();
    }

    private void DisableAgentEventOnAgentDisableRequested(object sender, DisableAgentEventArgs e)
    {
      Logger.Debug(() => $"Removing hooks because: {e.Reason}");
      _enabled = false;
    }

    private void Configure() => _assessEnabled = _config.GetBoolValue("assess.enable");

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
      // Changes to other keys are ignored, so the flag is only reread when it could differ.
      if (e.ChangedContainsAny("assess.enable"))
      {
        Configure();
      }
    }

    public void HookEvents(HttpApplication httpApplication)
    {
      // An ignored application gets no handlers at all, so it does no per-request work.
      if (!_sensorState.ShouldIgnoreApplication)
      {
        Logger.Debug(() => "Hooking ASP.NET pipeline events for request begin and end.");

        httpApplication.BeginRequest += BeginRequest;
        httpApplication.PostMapRequestHandler += RequestMapped;
        HookRequestEnd(httpApplication);
      }
    }

    private void HookRequestEnd(HttpApplication httpApplication)
    {
      // The flag decides which event runs EndRequest: EndRequest when true, otherwise
      // PreSendRequestContent. Only one of the two is attached.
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
      if (!_enabled)
      {
        return;
      }

      // The scope is registered under CorrelationIdContext.Current. EndRequest's finally block
      // disposes of it by the same key.
      var correlationId = LoggingContext.CreateCorrelationScope();
      _loggingScopeManager.Add(CorrelationIdContext.Current, correlationId);
      var context = ((HttpApplication)sender).Context;

      try
      {
        // Both scopes are disposed before any catch clause runs.
        using (var assess = _assessScopeHelper.StartScope(_assessEnabled))
        using (new ProtectScopeHelper())
        {
          _pipelineHttpModule.BeginRequest(context.Request, new HttpContextWrapper(context));
        }
      }
      catch (AttackBlockedException)
      {
        Logger.Debug(() => "An attack blocked exception was throw while executing the BeginRequest event. This is informative only, no action is required.");
        // Rethrown so the block reaches ASP.NET; it is only logged at debug level.
        throw;
      }
      catch (HttpRequestValidationException hrvx)
      {
        // a "graceful" response needs to be sent up the pipeline to gracefully return the error def to the client
        Logger.Debug($"Input validation exception in {nameof(BeginRequest)} - {hrvx}");
        throw;
      }
      catch (Exception ex)
      {
        // Any other failure is logged and swallowed, so the request goes on without agent
        // processing.
        Logger.Error(ex, "Unhandled exception in BeginRequest.");
      }
    }

    private void RequestMapped(object sender, EventArgs e)
    {
      if (!_enabled)
      {
        return;
      }

      var context = ((HttpApplication)sender).Context;
      var httpHandler = context.CurrentHandler;

      // Requests with no mapped handler are skipped.
      if (httpHandler is null)
      {
        return;
      }

      try
      {
        _pipelineHttpModule.RequestMapped(httpHandler);
      }
      catch (HttpRequestValidationException hrvx)
      {
        // a "graceful" response needs to be sent up the pipeline to gracefully return the error def to the client
        Logger.Debug($"Input validation exception in {nameof(RequestMapped)} - {hrvx}");
        throw;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Unhandled exception in RequestMapped.");
        // The URL is read through Unvalidated, so logging it does not itself trigger request
        // validation.
        Logger.Trace($"URL for Unhandled exception in RequestMapped was: {context.Request.Unvalidated.RawUrl}.");
      }
    }

    private void EndRequest(object sender, EventArgs e)
    {
      if (!_enabled)
      {
        return;
      }

      var context = ((HttpApplication)sender).Context;

      try
      {
        using (var assess = _assessScopeHelper.StartScope(_assessEnabled))
        using (new ProtectScopeHelper())
        {
          _pipelineHttpModule.EndRequest(context.Request, new HttpContextWrapper(context));
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Unhandled exception in EndRequest.");
      }
      finally
      {
        // Runs even when the module throws. Leftover propagator flags are logged and reset to
        // false.
        if (_propagatorScope.IsInsideAsyncLocalScope)
        {
          Logger.Warn("Request ended with AsyncLocal propagator scope in an invalid scoped state.");
          _propagatorScope.IsInsideAsyncLocalScope = false;
        }

        if (_propagatorScope.IsInThreadStaticScope)
        {
          Logger.Warn("Request ended with ThreadStatic propagator scope in an invalid scoped state.");
          _propagatorScope.IsInThreadStaticScope = false;
        }

        // Pairs with the Add in BeginRequest.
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
      // Later calls do nothing. Events are unsubscribed only when disposing is true.
      if (_disposed)
      {
        return;
      }

      if (disposing)
      {
        _config.ConfigChanged -= OnConfigChanged;
        _disableAgentPublisher.AgentDisableRequested -= DisableAgentEventOnAgentDisableRequested;
      }

      _disposed = true;
    }
  }
}
