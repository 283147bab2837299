/*
 * Switches the agent off for an application the server reports as archived. The handler starts out
 * archived when the environment already gives the app an archived status, and then
 * ArchiveApplication does nothing. Otherwise ArchiveApplication turns off the inventory, protect
 * and assess features in a default config and applies it. It then disables instrumentation for the
 * app domain, publishes a disable message, marks the app archived and refreshes the tray. An
 * exception is logged rather than thrown.
 */
using System;
using DalteNo;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Platform;
using LanlaTra.Profiler;
using LanlaTra.Startup;
using NLog;
using ServerStartup = DalteNo.TeamServerMessages.ServerStartup;

namespace LanlaTra.ApplicationActivity
{
	public class AppArchivedHandler : IAppArchivedHandler
	{
		public const string AppArchivedMessage = "Application Archived on Telrario website";
		private static readonly ILogger Logger = NLogManager.CreateLogger("AppArchivedHandler");
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
		private readonly ITrayUpdater _trayUpdater;
		private readonly IDisableAgentPublisher _disableAgentPublisher;
		private readonly Lazy<IInstrumentationState> _instrumentationState;

		public bool IsArchived { get; private set; }

		public AppArchivedHandler(ISensorsEnvironment sensorsEnvironment,
			IServerFeaturesValueSource serverFeaturesValuesSource, 
			ITrayUpdater trayUpdater,
			IDisableAgentPublisher disableAgentPublisher,
			Lazy<IInstrumentationState> instrumentationState)
		{
			_sensorsEnvironment = sensorsEnvironment;

			// Read only once, at construction; if the status is already archived,
			// ArchiveApplication returns without doing anything.
			IsArchived = sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived;
			_serverFeaturesValuesSource = serverFeaturesValuesSource;
			_trayUpdater = trayUpdater;
			_disableAgentPublisher = disableAgentPublisher;
			_instrumentationState = instrumentationState;
		}

		/// <summary>
		/// Update the agent to turn off all inventory, protect and assess features for the archived application.
		/// </summary>
		public void ArchiveApplication()
		{
			// Makes repeat calls harmless once archiving has succeeded.
			if (IsArchived)
			{
				return;
			}
			try
			{
				var serverFeatureConfig = ServerFeatureConfig.GetDefaultSettings();
				serverFeatureConfig.Features.Inventory.Activity = false;
				serverFeatureConfig.Features.Inventory.MonitorDb = false;
				serverFeatureConfig.Features.Inventory.MonitorLdap = false;
				serverFeatureConfig.Features.Inventory.Libraries = false;
				serverFeatureConfig.Features.Inventory.MonitorWebCalls = false;
				serverFeatureConfig.Features.Protect.Enabled = false;
				serverFeatureConfig.Features.Protect.BotBlocker = false;
				serverFeatureConfig.Features.Assess.Enabled = false;
				serverFeatureConfig.Features.Assess.Stacktraces = ServerStartup.SaveStacktraces.NONE;

				// The same config object goes both to the environment's server info and, through
				// its Features, to the value source.
				_sensorsEnvironment.ServerInfo.FeatureConfig = serverFeatureConfig;

				_serverFeaturesValuesSource.UpdateServerFeatures(serverFeatureConfig.Features);

				// The lazy value is created only here, on the first archive attempt; a null state
				// skips disabling the app domain.
				var instrumentationState = _instrumentationState.Value;
				instrumentationState?.SetAppDomainToDisabled();

                _disableAgentPublisher.DisableAgent(AppArchivedMessage);
                
				Logger.Info(() => $"Telrario archived the application at '{_sensorsEnvironment.AppInfo.VirtualPath}'.  This agent will not send further data for this application until the agent or server is restarted.");

				// The status and flag are set only after every disabling step has succeeded, so an
				// earlier exception leaves them unset and a later call tries again.
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
				IsArchived = true;
				_trayUpdater.SendUpdate();

				return;
			}
            catch (Exception e)
			{
				// The exception is swallowed, so the caller gets no sign that archiving failed.
				Logger.Error(e, "Telrario archived the application but there was an error archiving.");
				Logger.Error($"Application path was '{_sensorsEnvironment.AppInfo.VirtualPath}'");
			}
		}
	}
}
