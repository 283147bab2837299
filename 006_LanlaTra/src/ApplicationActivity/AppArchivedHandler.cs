/*
 * Switches the agent into an archived state for this application. It builds a feature config with
 * every assess, protect and inventory feature turned off and stores it on the shared server info.
 * It pushes those features into the configuration value source, disables the app domain's
 * instrumentation and publishes a disable message. It then logs, marks the application archived
 * and shows the disabled state in the tray. Once all steps succeed, later calls return at once. If
 * a step throws, the error is logged and IsArchived stays false, so a later call runs every step
 * again.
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

namespace LanlaTra.ApplicationActivity
{
    public class AppArchivedHandler : IAppArchivedHandler
    {
        /// <summary>
        /// Reason text handed to the disable publisher when archiving.
        /// </summary>
        public const string AppArchivedMessage = "Application Archived on Telrario website";

        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private readonly ITrayUpdater _trayUpdater;
        private readonly IDisableAgentPublisher _disableAgentPublisher;
        /// <summary>
        /// Lazy, so the instrumentation state is resolved only when archiving actually runs; its
        /// Value may be null, which the call in ArchiveApplication guards with a null-conditional.
        /// </summary>
        private readonly Lazy<IInstrumentationState> _instrumentationState;

        public bool IsArchived { get; private set; }

        public AppArchivedHandler(
            ISensorsEnvironment sensorsEnvironment,
            IServerFeaturesValueSource serverFeaturesValuesSource,
            ITrayUpdater trayUpdater,
            IDisableAgentPublisher disableAgentPublisher,
            Lazy<IInstrumentationState> instrumentationState)
        {
            _sensorsEnvironment = sensorsEnvironment;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;
            _trayUpdater = trayUpdater;
            _disableAgentPublisher = disableAgentPublisher;
            _instrumentationState = instrumentationState;

            // Seeded from the environment's status, so an application already archived when the
            // handler is built makes ArchiveApplication a no-op.
            IsArchived = (sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived);
        }

        public void ArchiveApplication()
        {
            if (IsArchived)
            {
                return;
            }

            try
            {
                // Starts from the default settings and then clears each feature flag, so any
                // feature the defaults leave untouched keeps its default value.
                var archiveConfig = ServerFeatureConfig.GetDefaultSettings();
                archiveConfig.Features.Assess.Enabled = false;
                archiveConfig.Features.Assess.Stacktraces = DalteNo.TeamServerMessages.ServerStartup.SaveStacktraces.Off;
                archiveConfig.Features.Protect.Enabled = false;
                archiveConfig.Features.Protect.BotBlocker = false;
                archiveConfig.Features.Inventory.Activity = false;
                archiveConfig.Features.Inventory.Libraries = false;
                archiveConfig.Features.Inventory.MonitorDb = false;
                archiveConfig.Features.Inventory.MonitorLdap = false;
                archiveConfig.Features.Inventory.MonitorWebCalls = false;

                // FeatureConfig is assigned before the value source is updated, the same order
                // SendServerActivityJob follows when it applies a new config.
                _sensorsEnvironment.ServerInfo.FeatureConfig = archiveConfig;
                _serverFeaturesValuesSource.UpdateServerFeatures(archiveConfig.Features);

                _instrumentationState.Value?.SetAppDomainToDisabled();

                _disableAgentPublisher.DisableAgent(AppArchivedMessage);

                Logging.GlobalLogger.Info(() => $"Telrario archived the application at '{_sensorsEnvironment.AppInfo.VirtualPath}'.  This agent will not send further data for this application until the agent or server is restarted.");

                // Status and IsArchived are set only after the earlier steps succeed; an exception
                // above leaves both unchanged and allows a retry.
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;

                IsArchived = true;

                _trayUpdater.SendUpdate(TrayUpState.Disabled);
            }
            catch (Exception e)
            {
                // The exception is logged, not rethrown, so callers never learn that archiving
                // failed.
                Logging.GlobalLogger.Error(e, "Telrario archived the application but there was an error archiving.");
                Logging.GlobalLogger.Error($"Application path was '{_sensorsEnvironment.AppInfo.VirtualPath}'");
            }
        }
    }
}
