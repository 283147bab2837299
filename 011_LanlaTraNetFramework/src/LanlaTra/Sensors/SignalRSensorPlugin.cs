using DalteNo.CommonConfig;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;
using LanlaTra.WebModule;
using System;
using System.Web;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// A sensor plugin for SignalR servers.
    /// </summary>
    public class SignalRSensorPlugin : ISensorPlugin
    {
        /// <summary>
        /// When true, Initialize skips delegate wiring entirely.
        /// </summary>
        private readonly bool _isUnitTestContext;
        private readonly IRequestContext _requestContext;

        /// <summary>
        /// constructor for signalr sensor plugin
        /// </summary>
        /// <param name="config"></param>
        /// <param name="requestContext"></param>
        public SignalRSensorPlugin(Config config, IRequestContext requestContext)
        {
            _requestContext = requestContext;
            _isUnitTestContext = config.GetBoolValue("Telrario.IsUnitTestContext");
        }

        /// <summary>
        /// True if a SignalR route has been found.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// The web.config path the server is using to serve SignalR requests.
        /// </summary>
        public string SignalRPath { get; private set; }

        /// <summary>
        /// Initialize the sensor plugin and sets the delegate fields to listen for SignalR routes.
        /// </summary>
        public void Initialize()
        {
            // In a unit-test context no delegate is wired, so MapSignalR is never called back and
            // Initialized stays false.
            if (_isUnitTestContext)
            {
                return; // Unit Tests
            }

            try
            {
                // Wires MapSignalR_Callback to the named delegate field on the given type, so code
                // that maps SignalR can report its path to this plugin.
                DelegateHelper.CreateAndPopulateInstanceDelegate(typeof(SignalRSensorPlugin), this, typeof(CannotUnloadAppDomainException), "SignalRMapSignalRDelegate", "MapSignalR_Callback");
            }
            catch (InvalidCastException ice)
            {
                // Failures are logged and then rethrown, so a failure to wire the delegate stops
                // plugin initialization instead of silently turning analysis off.
                Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + ice);
                throw;
            }
            catch (NullReferenceException nre)
            {
                Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + nre);
                throw;
            }
        }

        /// <summary>
        /// Sets <see cref="SignalRPath"/> and <see cref="Initialized"/> and ResponseCaptureDecider.AddIgnorePathUrl.
        /// </summary>
        /// <param name="path"></param>
        public void MapSignalR(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                Logging.Log(LoggingLevel.Debug, () => $"SignalR detected - AppPath [{HttpRuntime.AppDomainAppVirtualPath}] SignalRPath [{path}]");
                // For example, an app path of "/app" and a SignalR path of "/signalr" give
                // "/app/signalr", and a root app "/" gives "/signalr". Responses under that path
                // are excluded from capture.
                SignalRPath = (path.StartsWith("/", StringComparison.Ordinal) ? HttpRuntime.AppDomainAppVirtualPath?.TrimEnd('/') : HttpRuntime.AppDomainAppVirtualPath) + path;
                ResponseCaptureDecider.AddIgnorePathUrl(SignalRPath);
                Logging.Log(LoggingLevel.Debug, () => $"SignalR responses matching {SignalRPath} will not be analyzed.");
                Initialized = true;
            }
            else
            {
                Logging.LogWarning("SignalR map detected with null or empty path. SignalR analysis is disabled.");
            }
        }

        /// <summary>
        /// Callback method for delegate SignalRMapSignalRDelegate to invoke.
        /// </summary>
        /// <param name="state"></param>
        public void MapSignalR_Callback(object state)
        {
            // A state that is not a string becomes null, which MapSignalR treats as an empty path.
            MapSignalR(state as string);
        }

        /// <summary>
        /// Performs special SignalR analysis for BeginRequest.
        /// </summary>
        /// <param name="httpContext"></param>
        public void BeginRequest(HttpContext httpContext)
        {
            // This uses an ordinal-agnostic StartsWith on the raw path. It only tags the platform,
            // and only after a non-empty path has been mapped.
            if (Initialized && httpContext.Request.Path.StartsWith(SignalRPath) && _requestContext.Current != null)
            {
                Logging.Log(LoggingLevel.Debug, () => $"ASP.NET SignalR request identified - {httpContext.Request.Path}");
                TraceHelper.SetPlatform("ASP.NET SignalR", _requestContext);
            }
        }

        /// <summary>
        /// Performs special SignalR analysis for finding generation.
        /// </summary>
        /// <param name="finding"></param>
        public void ProcessFinding(FindingSensors finding)
        {
        }
    }
}
