/*
 * Holds the services one module instance relies on: configuration, request context, assess scope,
 * protect manager, activity tracker and sensors environment. It also holds a factory for
 * ResponseAnalysisHandler objects. The finding_header flag is cached here and kept current by
 * subscribing to configuration changes.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect;
using LanlaTra.Startup.Platform;
using LanlaTraNetFramework.WebModule;

namespace LanlaTra.AspNet.WebModule
{

	public class TelrarioModuleInstance
	{
		/// <summary>
		/// Invoked on every CreateResponseAnalysisHandler call; the instance keeps no reference to
		/// what it returns.
		/// </summary>
		private readonly Func<ResponseAnalysisHandler> _responseAnalysisHandlerFactory;
		private bool _shouldReportVulnerabilitiesViaHeader;
		public IPropagatorScope AssessContext { get; }
		public IRequestContext RequestContext { get; }

		public SensorsInitState SensorState { get; set; }
		public IConfiguration Config { get; set; }
		public IProtectManager ProtectManager { get; }
		public IApplicationActivityTracker ActivityTracker { get; }
		public ISensorsEnvironment SensorsEnvironment { get; }

		public bool ShouldReportVulnerabilitiesViaHeader
		{
			get => _shouldReportVulnerabilitiesViaHeader;
			private set => _shouldReportVulnerabilitiesViaHeader = value;
		}

		public TelrarioModuleInstance(
			SensorsInitState sensorState,
			IPropagatorScope assessContext,
			IRequestContext requestContext,
			IConfiguration config,
			IProtectManager protectManager,
			Func<ResponseAnalysisHandler> responseAnalysisHandlerFactory,
			IApplicationActivityTracker applicationActivityTracker,
			ISensorsEnvironment sensorsEnvironment)
		{
			_responseAnalysisHandlerFactory = responseAnalysisHandlerFactory;
			SensorState = sensorState;
			AssessContext = assessContext;
			RequestContext = requestContext;
			
			Config = config;
			ProtectManager = protectManager;
			ActivityTracker = applicationActivityTracker;
			SensorsEnvironment = sensorsEnvironment;

			// Read once at construction and refreshed afterwards only through ConfigChanged.
			// Config must be non-null here because it is used immediately.
			ShouldReportVulnerabilitiesViaHeader = Config.GetBoolValue("agent.dotnet.secret.finding_header");

			Config.ConfigChanged += ConfigChanged;
		}

		private void ConfigChanged(object? sender, ConfigValuesChangedEventArgs e)
		{
			// Only a change set containing this exact key refreshes the cached value; other
			// changes leave it as it was.
			if (e.ChangedValueKeys.Contains("agent.dotnet.secret.finding_header"))
			{
				ShouldReportVulnerabilitiesViaHeader = Config.GetBoolValue("agent.dotnet.secret.finding_header");
			}
		}

		public ResponseAnalysisHandler CreateResponseAnalysisHandler() =>
			_responseAnalysisHandlerFactory();
	}
}
