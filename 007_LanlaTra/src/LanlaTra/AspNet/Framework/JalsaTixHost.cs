/*
 * ASP.NET host for the agent, built on BaseTelrarioHost, that adds environment logging and
 * header-checking detection to startup. The constructor captures the IIS version as a string and
 * the target framework once from IHttpRuntime. Initialize logs these values and runs the base
 * initialization. Only if that succeeds does it read the httpRuntime configuration section.
 * CreateHooks builds a fresh pipeline hooks object from the injected factory on each call.
 */
using System;
using DalteNo.Configurations;
using LanlaTraNetFramework.Framework;
using LanlaTra.Startup;
using DalteNo;
using DalteNo.Utilities;
using NLog;
using DalteNo.Configurations.Generated;
using DalteNo.Configurations.Keys;
using DalteNo.Logs;
using LanlaTra.Startup.Platform.Server;
using LanlaTra.Instrumentation.Profiler;
using DalteNo.Configurations.Internals.Helpers;
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.Model;

namespace LanlaTra.AspNet.Framework
{
	public class JalsaTixHost : BaseTelrarioHost 
	{
		private readonly Func<IAspNetPipelineHooks> _aspNetPipelineHooksFactory;
		private readonly IHttpRuntime _httpRuntime;
        private readonly string _iisVersion;
        private readonly Version _targetFramework;
        private readonly Lazy<SensorsInitState> _sensorsInitState;
		private static readonly ILogger Logger = NLogManager.CreateLogger("JalsaTixHost");

        public JalsaTixHost(IConfiguration config,
			StartupContext startupContext,
			ILoggingUtil loggingUtil,
			IRuntimeUtil runtimeUtil,
			INetFrameworkVersionProvider netFrameworkVersionProvider,
			IProfilerVersionProvider profilerVersionProvider,
			Lazy<ISensorsInitializer> sensorsInitializer,
			Lazy<IInstrumentationState> instrumentationState,
			Lazy<SensorsInitState> sensorsInitState,
			IHttpRuntime httpRuntime,
			Func<IAspNetPipelineHooks> aspNetPipelineHooksFactory,
			ILoggingConfigurationBridge loggingConfigurationBridge,
            IServerPathFactory serverPathFactory,
            NonDefaultConfigurationReporter configurationReporter)
			: base(config, 
                    startupContext, 
                    loggingUtil, 
                    runtimeUtil, 
                    netFrameworkVersionProvider, 
                    profilerVersionProvider, 
                    sensorsInitializer, 
                    instrumentationState, 
                    sensorsInitState, 
                    loggingConfigurationBridge,
                    serverPathFactory,
                    configurationReporter)
        {
			_httpRuntime = httpRuntime;
			_aspNetPipelineHooksFactory = aspNetPipelineHooksFactory;
			// A null IIS version leaves this string null, and it then logs as empty.
			_iisVersion = httpRuntime.IISVersion?.ToString();
			_targetFramework = httpRuntime.TargetFramework;
			_sensorsInitState = sensorsInitState;
		}

		public IAspNetPipelineHooks CreateHooks() {
			return _aspNetPipelineHooksFactory();
		}

		/// <summary>
		/// Returns false when base initialization fails or anything throws. Exceptions are logged
		/// and not rethrown, so a failed start stays inside the host.
		/// </summary>
		public override bool Initialize() 
		{
			try {
				Logger.Always(
					$"AppDomain Path: {_httpRuntime.AppDomainAppPath}. " +
					$"IntegratedPipeline: {_httpRuntime.UsingIntegratedPipeline}. " +
					$"TargetFramework: {_targetFramework}. " +
					$"IIS: {_iisVersion}. " +
					$"IntPtr: {IntPtr.Size}"
				);
				// Header checking is inspected only after the base initialization succeeds.
				if (!base.Initialize()) {
					return false;
				}

				InitializeHeaderChecking();
				
				return true;
			} catch (Exception e) {
				Logger.Error(e, "Initialize Error.");
				return false;
			}
		}
		
		// 'HttpRuntimeSection.EnableHeaderChecking' traps some unsafe response headers. So that our response capture 
		// does not throw a tantrum, check to see if this flag has been set so we can abort when we encounter unsafe headers 
		private void InitializeHeaderChecking()
		{
			// Reading Value here forces creation of the lazy state. The flag is copied only when
			// the state is non-null, the application is not ignored, and the section is an
			// HttpRuntimeSection. Otherwise IsHeaderCheckingEnabled keeps its prior value.
			if (_sensorsInitState.Value is SensorsInitState sensorInitState 
				&& !sensorInitState.ShouldIgnoreApplication 
				&& System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime") is System.Web.Configuration.HttpRuntimeSection httpRuntimeConfig)
			{
				sensorInitState.IsHeaderCheckingEnabled = httpRuntimeConfig.EnableHeaderChecking;
				Logger.Debug(() => $"HttpRuntimeSection EnableHeaderChecking is set to: {sensorInitState.IsHeaderCheckingEnabled}");
			}
		}
	}
}
