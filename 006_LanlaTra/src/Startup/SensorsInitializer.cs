/*
 * Runs the whole sensor startup sequence and records whether the application will be analyzed. The
 * analysis decision must be Pending. Next the server report, then the application report, must
 * return data and the application must not be archived. The policy must be available. Only then
 * are components initialized, the policy is exported to the profiler, processing is started, and
 * shutdown hooks are attached. Every early exit, and any exception, leaves ShouldIgnoreApplication
 * set to true. A tray update with a request count of zero is sent in every case.
 */
using DalteNo;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Profiler;
using LanlaTra.Sensors;
using System;

namespace LanlaTra.Startup
{
	public class SensorsInitializer : ISensorsInitializer
	{
		readonly IAppAnalysisDecider _appAnalysisDecider;
		readonly SensorsInitState _sensorsInitState;
		readonly Platform.ISensorsEnvironment _sensorsEnvironment;
		readonly IServerStartReporter _serverStartReporter;
		readonly IApplicationStartReporter _applicationStartReporter;
		readonly IPolicyProvider _policyProvider;
		readonly IComponentInitializer _componentInitializer;
		readonly IPolicyExporter _policyExporter;
		readonly IRuntimeUtil _runtimeUtil;
		readonly IProcessingServerManager _processingServerManager;
		readonly IDisableAgentPublisher _disableAgentPublisherPublisher;
		readonly ITrayUpdater _trayUpdater;

		public SensorsInitializer(
			IAppAnalysisDecider appAnalysisDecider,
			SensorsInitState sensorsInitState,
			Platform.ISensorsEnvironment sensorsEnvironment,
			IServerStartReporter serverStartReporter,
			IApplicationStartReporter applicationStartReporter,
			IPolicyProvider policyProvider,
			IComponentInitializer componentInitializer,
			IPolicyExporter policyExporter,
			ITrayUpdater trayUpdater,
			IRuntimeUtil runtimeUtil,
			IProcessingServerManager processingServerManager,
			IDisableAgentPublisher disableAgentPublisherPublisher)
		{
			_appAnalysisDecider = appAnalysisDecider;
			_sensorsInitState = sensorsInitState;
			_sensorsEnvironment = sensorsEnvironment;
			_serverStartReporter = serverStartReporter;
			_applicationStartReporter = applicationStartReporter;
			_policyProvider = policyProvider;
			_componentInitializer = componentInitializer;
			_policyExporter = policyExporter;
			_runtimeUtil = runtimeUtil;
			_processingServerManager = processingServerManager;
			_disableAgentPublisherPublisher = disableAgentPublisherPublisher;
			_trayUpdater = trayUpdater;
		}

		/// <summary>
		/// Never throws; returns true only when InitializeSensors ran to the end.
		/// </summary>
		public bool Initialize()
		{
			var analysisStarted = false;
			try
			{
				analysisStarted = InitializeSensors();
				// Set on success as well as on failure, so the flag always reflects the latest
				// attempt.
				_sensorsInitState.ShouldIgnoreApplication = !analysisStarted;
			}
			catch (Exception e)
			{
				Logging.GlobalLogger.Error(e, "Error during sensors initialization.");
				_sensorsInitState.ShouldIgnoreApplication = true;
				// Exceptions override any status set earlier with Error.
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.Error;
			}

			// Sent whether startup succeeded or failed; TrayUpdater drops it unless running with
			// the service.
			_trayUpdater.SendUpdate(0);

			return analysisStarted;
		}

		bool InitializeSensors()
		{
			var status = _appAnalysisDecider.ShouldApplicationBeAnalyzed();
			// Any status other than Pending is copied to AppInfo and ends startup.
			if (status != ApplicationStatus.Pending)
			{
				Logging.GlobalLogger.Always($"Application will not be analyzed. Application Status: {status}");
				_sensorsEnvironment.AppInfo.Status = status;
				return false;
			}

			// start the server report and mark it done before continuing with app report
			var serverFeatureConfig = _serverStartReporter.Send().GetAwaiter().GetResult();
			if (serverFeatureConfig == null)
			{
				Logging.GlobalLogger.Error($"Application will not be analyzed because server start report failed.");
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.AgentDisabled;
				return false;
			}

			var appCreateSettings = _applicationStartReporter.Send().GetAwaiter().GetResult();
			// Checked before the null test because an archived application also yields null
			// settings, and it is logged as a normal outcome rather than an error.
			if (_sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived)
			{
				Logging.GlobalLogger.Always($"Application '{_sensorsEnvironment.AppInfo.AppName}' is archived and will not be analyzed.");
				return false;
			}

			if (appCreateSettings == null)
			{
				Logging.GlobalLogger.Error($"Application will not be analyzed because application start report failed.");
				return false;
			}

			var policy = _policyProvider.GetPolicy();
			if (policy == null)
			{
				Logging.GlobalLogger.Error($"Application will not be analyzed because sensors failed to initialize policy.");
				// A missing policy is recorded as Archived, not Error.
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
				return false;
			}

			// Components must be set up before processing starts below.
			_componentInitializer.Initialize(serverFeatureConfig, appCreateSettings, policy);

			// refresh policy in profiler with modified usage flags
			_policyExporter.ExportPolicyToProfiler(policy);

			_processingServerManager.StartProcessing();

			// From here on, a disable request shuts the processing servers down.
			_disableAgentPublisherPublisher.AgentDisableRequested += StopJobsWhenAgentIsDisabled;

			// .NET Core relies on ProcessExit; on other runtimes, DomainUnload is used instead.
			if (_runtimeUtil.NetCore)
			{
				AppDomain.CurrentDomain.ProcessExit += (_, _) => Cleanup();
			}
			else
			{
				AppDomain.CurrentDomain.DomainUnload += (_, _) => Cleanup();
			}

			return true;
		}

		void StopJobsWhenAgentIsDisabled(object sender, DisableAgentEventArgs e)
		{
			Logging.GlobalLogger.Info($"Shutting down all processing servers because: {e.Reason}");
			_processingServerManager.Shutdown();
		}

		void Cleanup()
		{
			// Shuts processing down, then unsubscribes so a later disable request does not call
			// Shutdown again.
			_processingServerManager.Shutdown();

			_disableAgentPublisherPublisher.AgentDisableRequested -= StopJobsWhenAgentIsDisabled;
		}
	}
}
