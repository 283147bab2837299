using System;
using System.Web;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;

namespace LanlaTraNetFramework.Sensors
{
	/// <summary>
	/// This class handles ASP.NET SignalR applications: it records the SignalR path so that
	/// its responses are not analyzed, and marks SignalR requests with their platform.
	/// </summary>
	public class SignalRSensorPlugin : ISensorPlugin
	{
		/// <summary>
		/// Set to true after a SignalR path has been mapped.
		/// </summary>
		public bool Initialized
		{
			get => this.initialized;
			private set => this.initialized = value;
		}

		/// <summary>
		/// The path of the SignalR connection requests.
		/// </summary>
		public string SignalRPath
		{
			get => this.signalRPath;
			private set => this.signalRPath = value;
		}

		/// <summary>
		/// A flag to stop collection of analysis when we are in tests
		/// </summary>
		private readonly bool isTest;

		/// <summary>
		/// Request context
		/// </summary>
		private readonly IRequestContext requestContext;

		/// <summary>
		/// The delegate helper to set the delegate field in the .NET Agent
		/// </summary>
		private readonly IDelegateHelper delegateHelper;

		private bool initialized;

		private string signalRPath;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config">The config being used by the agent</param>
		/// <param name="requestContext">Request context</param>
		/// <param name="delegateHelper">The delegate helper to set the delegate field in the .NET Agent</param>
		public SignalRSensorPlugin(IConfig config, IRequestContext requestContext, IDelegateHelper delegateHelper)
		{
			this.requestContext = requestContext;
			this.delegateHelper = delegateHelper;
			isTest = config.GetBoolValue("agent.dotnet.secret.is_unit_test_context");
		}

		/// <summary>
		/// Setups this plugin.  Registers the delegate through which the SignalR mapping
		/// path is received.
		/// </summary>
		public void Initialize()
		{
			// In a unit test context no delegate is registered, so MapSignalR is never called and
			// the plugin stays uninitialized.
			if (isTest)
			{
				return;
			}
			try
			{
				// MapSignalR_Callback is the entry point reached through this delegate; its state
				// argument must be the path string, and any other type becomes null.
				delegateHelper.CreateAndPopulateInstanceObjectDelegate("SignalRMapSignalRDelegate", MapSignalR_Callback, true);
			}
			catch (InvalidCastException e)
			{
				Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + e);
				// The failure is logged and then rethrown so that initialization of the agent does
				// not continue silently.
				throw;
			}
			catch (NullReferenceException e)
			{
				Logging.LogError("Could not set SignalR delegate fields.  Application will not be analyzed. Error: " + e);
				throw;
			}
		}

		/// <summary>
		/// Called when SignalR maps its route. Stores the application-relative SignalR path
		/// and excludes its responses from capture.
		/// </summary>
		/// <param name="path">A relative path</param>
		public void MapSignalR(string path)
		{
			if (!string.IsNullOrEmpty(path))
			{
				Logging.LogDebug(() => $"SignalR detected - AppPath [{HttpRuntime.AppDomainAppVirtualPath}] SignalRPath [{path}]");
				// The path is prefixed with the application's virtual path, e.g. app "/shop" and
				// path "/signalr" give "/shop/signalr", and a root app "/" gives "/signalr".
				SignalRPath = (path.StartsWith("/", StringComparison.Ordinal) ? HttpRuntime.AppDomainAppVirtualPath?.TrimEnd('/') : HttpRuntime.AppDomainAppVirtualPath) + path;
				WebModule.ResponseCaptureDecider.AddIgnorePathUrl(SignalRPath);
			}
			else
			{
				Logging.LogWarning("SignalR map detected with null or empty path. SignalR analysis is disabled.");
				// Initialized remains false here, so BeginRequest never marks requests as SignalR.
				return;
			}

			Logging.LogDebug(() => $"SignalR responses matching {SignalRPath} will not be analyzed.");
			Initialized = true;
		}

		/// <summary>
		/// Note: This method overload is only used for delegate assignment, and should not be called for other reasons
		/// </summary>
		public void MapSignalR_Callback(object state)
		{
			MapSignalR(state as string);
		}

		/// <summary>
		/// Checks if the path of the current request matches a SignalR connection request.
		/// </summary>
		/// <param name="httpContext">The HTTP context the agent wants us to check</param>
		/// <remarks>
		/// Here we check if the request path starts with the path we got from the call to MapSignalR.
		/// This method is called on every single request.
		/// </remarks>
		public void BeginRequest(HttpContext httpContext)
		{
			// Note: The SignalRPath needs to include the entire signalR path ex. /signalr (default)
			if (Initialized && httpContext.Request.Path.StartsWith(SignalRPath) && requestContext.Current != null)
			{
				Logging.LogDebug(() => "ASP.NET SignalR request identified - " + httpContext.Request.Path);
				TraceHelper.SetPlatform("ASP.NET SignalR", requestContext);
			}
		}

		/// <summary>
		/// This method does nothing for this sensor
		/// </summary>
		public void ProcessFinding(FindingSensors finding)
		{
		}
	}
}
