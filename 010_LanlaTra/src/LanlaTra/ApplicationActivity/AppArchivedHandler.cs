/*
 * Archives an application once: the first call replaces the server feature settings with defaults
 * that turn off assessment, inventory monitoring and protection, and pushes them to the feature
 * value source. It then disables instrumentation for the app domain, disables the agent, records
 * the archived status and refreshes the tray. The archived flag is seeded from the environment's
 * app status at construction, so an application already archived then is never processed again.
 * Exceptions are caught and logged rather than thrown to the caller.
 */
using System;
using DalteNo.TeamServerMessages;
using DalteNo.Logs;
using NLog;
using DalteNo.SensorsMessages;
using DalteNo;
using DalteNo.Model;
using LanlaTra.Platform;
using LanlaTra.Profiler;
using DalteNo.Configurations.Internals.ValueSources;
using LanlaTra.Startup;
// ReSharper disable SpecifyStringComparison

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Encapsulates logic to handle when an application is archived.
    /// </summary>
    public class AppArchivedHandler : IAppArchivedHandler
    {
        /// <summary>
        /// Becomes true only after the disable steps succeed; while true, ArchiveApplication
        /// returns at once.
        /// </summary>
        public bool IsArchived { get; private set; }

        /// <summary>
        /// Passed to the agent-disable publisher as the reason the agent stops.
        /// </summary>
        public const string AppArchivedMessage = "Application Archived on Telrario website";


        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private readonly ITrayUpdater _trayUpdater;
        private readonly IDisableAgentPublisher _disableAgentPublisher;
        /// <summary>
        /// Resolved only when an archive actually runs; its value may be null, which is checked
        /// before use.
        /// </summary>
        private readonly Lazy<IInstrumentationState> _instrumentationState;

        private static readonly ILogger Logger = NLogManager.CreateLogger("AppArchivedHandler");

        public AppArchivedHandler(
            ISensorsEnvironment sensorsEnvironment,
            IServerFeaturesValueSource serverFeaturesValuesSource,
            ITrayUpdater trayUpdater,
            IDisableAgentPublisher disableAgentPublisher,
            Lazy<IInstrumentationState> instrumentationState)
        {
            _sensorsEnvironment = sensorsEnvironment;
            IsArchived = sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;
            _trayUpdater = trayUpdater;
            _disableAgentPublisher = disableAgentPublisher;
            _instrumentationState = instrumentationState;

        }

        /// <summary>
        /// This method handles an archived application (across all platforms)
        /// 1. Sets the state and status
        /// 2. Updates tray icon state
        /// 3. Disables the agent
        /// </summary>
        public void ArchiveApplication()
        {
            // Makes later calls do nothing once the application has been archived.
            if (IsArchived)
            {
                return;
            }
            try
            {
                // Starts from default settings so nothing from the current configuration survives.
                // The same object is stored on the server info and its Features are pushed to the
                // value source, keeping both views in step.
                var settings = ServerFeatureConfig.GetDefaultSettings();
                settings.Features.Assess.Enabled = false;
                settings.Features.Inventory.Activity = false;
                settings.Features.Inventory.Libraries = false;
                settings.Features.Inventory.MonitorWebCalls = false;
                settings.Features.Inventory.MonitorDb = false;
                settings.Features.Inventory.MonitorLdap = false;
                settings.Features.Assess.Stacktraces = DalteNo.TeamServerMessages.ServerStartup.SaveStacktraces.NONE;
                settings.Features.Protect.BotBlocker = false;
                settings.Features.Protect.Enabled = false;
                _sensorsEnvironment.ServerInfo.FeatureConfig = settings;
                _serverFeaturesValuesSource.UpdateServerFeatures(settings.Features);
                var instrumentationState = _instrumentationState.Value;
                instrumentationState?.SetAppDomainToDisabled();
                _disableAgentPublisher.DisableAgent(AppArchivedMessage);

                Logger.Info(() =>
                    $"Telrario archived the application at '{_sensorsEnvironment.AppInfo.VirtualPath}'."
                    + $"  This agent will not send further data for this application until the agent or server is restarted.");
                // Status and flag are set only after every disable step has returned, so an
                // exception above leaves the handler unarchived and a later call repeats the whole
                // sequence.
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
                IsArchived = true;
                _trayUpdater.SendUpdate();
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; the caller sees a normal return even though
                // archiving may be partly applied.
                Logger.Error(ex, "Telrario archived the application but there was an error archiving.");
                Logger.Error($"Application path was '{_sensorsEnvironment.AppInfo.VirtualPath}'");
            }
        }
    }
}
