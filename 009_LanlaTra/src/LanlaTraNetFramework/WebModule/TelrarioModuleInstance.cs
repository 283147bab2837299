/*
 * Holds the services one module instance works with: sensor state, agent context, configuration,
 * protect manager and activity tracker. It also exposes injected factories for the response
 * analysis handler and the CSRF helper. The module calls the handler factory on every request and
 * the CSRF factory once when hooking events. The header-reporting flag is read at construction and
 * refreshed from configuration change events.
 */
using System;
using LanlaTra;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using DalteNo.Configurations;
using LanlaTra.Protect;
using LanlaTra.ApplicationActivity;
using LanlaTra.Protect.Rules.Csrf;

namespace LanlaTraNetFramework.WebModule
{
	public class TelrarioModuleInstance
	{
		private readonly Func<CsrfHelper> _csrfHelperFactory;
		
		private readonly Func<ResponseAnalysisHandler> _responseAnalysisHandlerFactory;
		
		public SensorsInitState SensorState { get; set; }

		public IAgentContext Context { get; set; }

		public IConfiguration Config { get; set; }

		public IProtectManager ProtectManager { get; }

		public IApplicationActivityTracker ActivityTracker { get; }

		/// <summary>
		/// Read by the module on each analyzed request to decide whether output must be buffered.
		/// </summary>
		public bool ShouldReportVulnerabilitiesViaHeader { get; private set; }


		public TelrarioModuleInstance(
			SensorsInitState sensorState,
			IAgentContext context,
			IConfiguration config,
			Func<CsrfHelper> csrfHelperFactory,
			IProtectManager protectManager,
			Func<ResponseAnalysisHandler> responseAnalysisHandlerFactory,
			IApplicationActivityTracker applicationActivityTracker)
		{
			_csrfHelperFactory = csrfHelperFactory;
			_responseAnalysisHandlerFactory = responseAnalysisHandlerFactory;
			SensorState = sensorState;
			Context = context;
			Config = config;
			ProtectManager = protectManager;
			ActivityTracker = applicationActivityTracker;
			this.ShouldReportVulnerabilitiesViaHeader = Config.GetBoolValue("agent.dotnet.secret.finding_header");
			Config.ConfigChanged += this.Config_ConfigChanged;
		}

		private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// The setting is re-read only when its key is among the changed values.
			if (e.ChangedValueKeys.Contains("agent.dotnet.secret.finding_header"))
			{
				this.ShouldReportVulnerabilitiesViaHeader = Config.GetBoolValue("agent.dotnet.secret.finding_header");
			}
		}

		public CsrfHelper CreateCsrfHelper()
		{
			return _csrfHelperFactory();
		}

		public ResponseAnalysisHandler CreateResponseAnalysisHandler()
		{
			return _responseAnalysisHandlerFactory();
		}
	}
}
