/*
 * Spots ASP.NET SignalR traffic. Initialize registers SignalRMapSignalRCallBack under the name
 * "SignalRMapSignalRDelegate" through IDelegateHelper. When that callback gets a mapped path,
 * AnalyzeAddedRoute prefixes it with the virtual root, removes it from response capture and sets
 * the initialized flag. After that, BeginRequest marks requests whose path starts with that prefix
 * as the SignalR platform. Nothing is registered when the unit-test configuration flag is set.
 */
using System;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Assess;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using LanlaTraNetFramework.Abstractions;
using LanlaTraNetFramework.WebModule;

namespace LanlaTraNetFramework.Sensors
{
    public class SignalRSensorPlugin : ISignalRSensorPlugin, ISensorPlugin
    {
        private readonly bool configHasUnitTestContext;
        private readonly IRequestContext requestContext;
        private readonly IDelegateHelper delegateHelper;
        private readonly IHttpRuntime _httpRuntime;
        private bool _initialized;
        private string _signalRPath;
        private bool initialized { get => _initialized; set => _initialized = value; }
        private string signalRPath { get => _signalRPath; set => _signalRPath = value; }

        public SignalRSensorPlugin(IConfiguration config, IRequestContext requestContext, IDelegateHelper delegateHelper, IHttpRuntime httpRuntime)
        {
            this.requestContext = requestContext;
            this.delegateHelper = delegateHelper;
            _httpRuntime = httpRuntime;
            // The flag is read once, in the constructor. Later changes to the configuration have
            // no effect on this instance.
            this.configHasUnitTestContext = config.GetBoolValue("agent.dotnet.secret.is_unit_test_context");
        }

        public void Initialize()
        {
            // In a unit-test context no callback is registered, so initialized stays false and
            // BeginRequest does nothing.
            if (configHasUnitTestContext)
                return;

            try
            {
                delegateHelper.CreateAndPopulateInstanceObjectDelegate("SignalRMapSignalRDelegate", SignalRMapSignalRCallBack, true);
            }
            catch (InvalidCastException ice)
            {
                Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + ice);
                // Both failures are logged and then rethrown, so the caller of Initialize sees the
                // error.
                throw;
            }
            catch (NullReferenceException ne)
            {
                Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + ne);
                throw;
            }
        }

        private void AnalyzeAddedRoute(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logging.LogWarning("SignalR map detected with null or empty path. SignalR analysis is disabled.");
                return;
            }

            // The mapped path is relative to the application, so the virtual root is prefixed,
            // e.g. "/app" + "/signalr" gives "/app/signalr", and a root app "/" gives "/signalr".
            signalRPath = (path.StartsWith("/", StringComparison.Ordinal) ? _httpRuntime.AppDomainAppVirtualPath?.TrimEnd('/') : _httpRuntime.AppDomainAppVirtualPath) + path;
            Logging.LogDebug(() => $"SignalR detected - AppPath [{_httpRuntime.AppDomainAppVirtualPath}] SignalRPath [{path}]");

            // Responses under the SignalR prefix are excluded from response capture.
            ResponseCaptureDecider.AddIgnorePathUrl(signalRPath);

            Logging.LogDebug(() => $"SignalR responses matching {signalRPath} will not be analyzed.");

            // Set last, so BeginRequest only compares paths after signalRPath has been assigned.
            initialized = true;
        }

        private void SignalRMapSignalRCallBack(object path)
        {
            // A path that is not a string becomes null, and AnalyzeAddedRoute rejects it with a
            // warning.
            AnalyzeAddedRoute(path as string);
        }

        public void BeginRequest(HttpContext httpContext)
        {
            if (initialized && httpContext.Request.Path.StartsWith(signalRPath))
            {
                // The platform is only recorded when a current request context exists.
                if (requestContext.Current != null)
                {
                    Logging.LogDebug(() => "ASP.NET SignalR request identified - " + httpContext.Request.Path);
                    TraceHelper.SetPlatform("ASP.NET SignalR", requestContext);
                }
            }
        }
    }
}
