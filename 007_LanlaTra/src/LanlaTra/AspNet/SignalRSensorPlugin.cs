namespace LanlaTra.AspNet
{
    using DalteNo.Configurations;
    using LanlaTraNetFramework.Framework;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Delegates;
    using LanlaTra.AspNet.Pipeline.Listeners;
    using LanlaTra.AspNet.Pipeline.ResponseCapture;
    using LanlaTra.Assess;
    using LanlaTra.Model.Http;
    using LanlaTra.Sensors;
    using LanlaTra.Sensors.Utilities;
    using System;
    using System.Web;

    /// <summary>
    /// Plugin that enables analysis of SignalR
    /// </summary>
    public class SignalRSensorPlugin : ISensorPlugin
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SignalRSensorPlugin" /> class.
        /// </summary>
        /// <param name="config">Agent configuration</param>
        /// <param name="requestContext">Request context to be used for trace update</param>
        /// <param name="delegateHelper">Helper wrapper for calling into SignalR</param>
        /// <param name="httpRuntime">Http runtime wrapper</param>
        /// <param name="responseCaptureDecider">Provides methods to indicate if a response should be captured</param>
        /// <param name="aspNetEventPublisher">Handles subscriptions to ASP.NET events</param>
        public SignalRSensorPlugin(IConfiguration config, IRequestContext requestContext, IDelegateHelper delegateHelper,
            IHttpRuntime httpRuntime, IAspNetResponseCaptureDecider responseCaptureDecider, IAspNetEventPublisher aspNetEventPublisher)
        {
            _isUnitTestContext = config.GetBoolValue("agent.dotnet.secret.is_unit_test_context");
            _requestContext = requestContext;
            _delegateHelper = delegateHelper;
            _httpRuntime = httpRuntime;
            _responseCaptureDecider = responseCaptureDecider;
            _aspNetEventPublisher = aspNetEventPublisher;
        }

        /// <inheritdoc/>
        public void Initialize()
        {
            // In a unit test context no delegate is registered, so MapSignalR never runs,
            // BeginRequest is never subscribed and the plugin stays uninitialized.
            if (_isUnitTestContext)
            {
                return;
            }

            try
            {
                // The trailing true is passed through to the helper; registration failures of
                // these two kinds are logged and rethrown, so Initialize fails instead of silently
                // skipping SignalR.
                _delegateHelper.CreateAndPopulateSingleObjectDelegate(
                    "SignalRMapSignalRDelegate",
                    MapSignalR_Callback,
                    true);
            }
            catch (InvalidCastException ex)
            {
                DalteNo.Logs.Logging.GlobalLogger.Error(ex, "Could not set SignalR delegate fields.  Application will not be analyzed.");
                throw;
            }
            catch (NullReferenceException ex)
            {
                DalteNo.Logs.Logging.GlobalLogger.Error(ex, "Could not set SignalR delegate fields.  Application will not be analyzed.");
                throw;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Removing a handler that was never added does nothing, so Dispose works whether or
            // not a mapping was seen.
            _aspNetEventPublisher.OnBeginRequest -= BeginRequest;
        }

        /// <summary>
        /// MapSignalR call back from delegate
        /// </summary>
        private void MapSignalR(string path)
        {
            // Without a path there is nothing to ignore or match, so no BeginRequest handler is
            // attached and Initialized stays false.
            if (string.IsNullOrEmpty(path))
            {
                DalteNo.Logs.Logging.GlobalLogger.Warn("SignalR map detected with null or empty path. SignalR analysis is disabled.");
                return;
            }

            DalteNo.Logs.Logging.GlobalLogger.Debug(() => "SignalR detected - AppPath [" + _httpRuntime.AppDomainAppVirtualPath + "] SignalRPath [" + path + "]");
            // The hub path is joined to the application's virtual path, e.g. "/app" + "/signalr"
            // gives "/app/signalr". A trailing slash on the application path is dropped when the
            // hub path already starts with one, so a root application gives "/signalr".
            var appPath = _httpRuntime.AppDomainAppVirtualPath;
            SignalRPath = appPath != null && appPath.EndsWith("/", StringComparison.Ordinal) && path.StartsWith("/", StringComparison.Ordinal)
                ? appPath.Substring(0, appPath.Length - 1) + path
                : appPath + path;
            _responseCaptureDecider.AddIgnorePathUrl(SignalRPath);

            DalteNo.Logs.Logging.GlobalLogger.Debug(() => "SignalR responses matching " + SignalRPath + " will not be analyzed.");
            // Subscribing only after SignalRPath is set means BeginRequest never compares against
            // a null path. A second mapping call adds the handler again.
            _aspNetEventPublisher.OnBeginRequest += BeginRequest;
            Initialized = true;
        }

        private void MapSignalR_Callback(object state)
        {
            MapSignalR(state as string);
        }

        /// <summary>
        /// Sets the trace platform for SignalR requests
        /// </summary>
        private void BeginRequest(object sender, BeginRequestEventArgs e)
        {
            var httpContext = e.HttpContext;
            // StartsWith is culture-sensitive and case-sensitive, and it also matches longer paths
            // that share the prefix, e.g. "/app/signalrx".
            if (Initialized 
                && httpContext.Request.Path.StartsWith(SignalRPath)
                && _requestContext.Current != null)
            {
                DalteNo.Logs.Logging.GlobalLogger.Debug(() => "ASP.NET SignalR request identified - " + httpContext.Request.Path);
                _requestContext.RequestActivity?.SetPlatform("ASP.NET SignalR");
            }
        }

        private readonly bool _isUnitTestContext;

        private bool Initialized { get; set; }

        private string SignalRPath { get; set; }

        private readonly IRequestContext _requestContext;

        private readonly IDelegateHelper _delegateHelper;

        private readonly IHttpRuntime _httpRuntime;

        private readonly IAspNetResponseCaptureDecider _responseCaptureDecider;
        
        private readonly IAspNetEventPublisher _aspNetEventPublisher;
    }
}
