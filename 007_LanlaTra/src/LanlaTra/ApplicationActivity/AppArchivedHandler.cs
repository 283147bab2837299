/*
 * Switches the agent off for an application the server has archived. ArchiveApplication overwrites
 * the server feature settings with defaults that disable inventory, protect and assess, and pushes
 * the feature block to the server-features value source. It then disables the app domain's
 * instrumentation, publishes an agent-disable message and marks the tray as disabled. IsArchived
 * starts from the application's status at construction, so an application that is already archived
 * skips the whole sequence.
 */
using System;
using DalteNo;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.SensorsMessages;
using LanlaTra.Platform;
using LanlaTra.Profiler;
using LanlaTra.Startup;
using NLog;

namespace LanlaTra.ApplicationActivity {
	public class AppArchivedHandler : IAppArchivedHandler {
		public const string AppArchivedMessage = "Application Archived on Telrario website";
		public bool IsArchived { get; private set; }

		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
		private readonly ITrayUpdater _trayUpdater;
		private readonly IDisableAgentPublisher _disableAgentPublisher;
		private readonly Lazy<IInstrumentationState> _instrumentationState;
		private static readonly ILogger Logger = NLogManager.CreateLogger("AppArchivedHandler");

		public AppArchivedHandler(ISensorsEnvironment sensorsEnvironment, IServerFeaturesValueSource serverFeaturesValuesSource, ITrayUpdater trayUpdater, IDisableAgentPublisher disableAgentPublisher, Lazy<IInstrumentationState> instrumentationState) {
			_sensorsEnvironment = sensorsEnvironment;
			// This is seeded from the reported application status, so when the server already
			// lists the app as archived, ArchiveApplication returns at once without touching
			// settings.
			IsArchived = sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived;
			_serverFeaturesValuesSource = serverFeaturesValuesSource;
			_trayUpdater = trayUpdater;
			_disableAgentPublisher = disableAgentPublisher;
			_instrumentationState = instrumentationState;
		}
			
		public void ArchiveApplication() {
			// Once archiving has completed, repeat calls do nothing.
			if (IsArchived) {
				return;
			}

			try {
				var settings = Common.TeamServerMessages.ServerFeatureConfig.GetDefaultSettings();
				settings.Features.Inventory.Libraries = false;
				settings.Features.Inventory.MonitorLdap = false;
				settings.Features.Inventory.Activity = false;
				settings.Features.Inventory.MonitorDb = false;
				settings.Features.Inventory.MonitorWebCalls = false;
				settings.Features.Protect.Enabled = false;
				settings.Features.Protect.BotBlocker = false;
				settings.Features.Assess.Enabled = false;
				settings.Features.Assess.Stacktraces = Common.TeamServerMessages.ServerStartup.SaveStacktraces.NONE;

				_sensorsEnvironment.ServerInfo.FeatureConfig = settings;

				_serverFeaturesValuesSource.UpdateServerFeatures(settings.Features);

				// The instrumentation state is resolved lazily on first archive. A null value
				// skips only the app-domain disable step; the rest of the sequence still runs.
				var instrumentationState = _instrumentationState.Value;

				if (instrumentationState != null) {
					instrumentationState.SetAppDomainToDisabled();
				}

				_disableAgentPublisher.DisableAgent(AppArchivedMessage);

				Logger.Info(() => 
					"Telrario archived the application at '" + 
					_sensorsEnvironment.AppInfo.VirtualPath + 
					"'.  This agent will not send further data for this application until the agent or server is restarted.");

				// Status and IsArchived are set only after the earlier steps succeed. If any step
				// before them throws, IsArchived stays false, so a later call retries the full
				// sequence.
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;

				IsArchived = true;
				
				_trayUpdater.SendUpdate(TrayStatus.Disabled);
			} catch (Exception e) {
				Logger.Error(e, "Telrario archived the application but there was an error archiving.");
				Logger.Error("Application path was '" + _sensorsEnvironment.AppInfo.VirtualPath + "'");
			}
		}
	}
}
