/*
 * Switches the agent off for an application once it has been archived on the server side. It
 * builds a feature configuration with assess, protect and inventory all turned off, stores it in
 * the sensors environment and hands its features to the server feature value source. It then
 * disables instrumentation for the app domain and publishes an agent-disable notice. IsArchived
 * starts from the application status seen at construction and is set only after every step
 * succeeds.
 */
using DalteNo;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Startup.Platform;
using NLog;
using System;
using Protect = DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Product.Shared.Reporting
{
    public class AppArchivedHandler : IAppArchivedHandler
    {
        /// <summary>
        /// This text is also passed to the disable publisher as the reason.
        /// </summary>
        public const string AppArchivedMessage = "Application Archived on Telrario website";
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
        private readonly IDisableAgentPublisher _disableAgentPublisher;
        /// <summary>
        /// Lazy defers creating the instrumentation state until archiving actually runs; the
        /// resolved value may be null, which the call site checks.
        /// </summary>
        private readonly Lazy<IInstrumentationState> _instrumentationState;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppArchivedHandler));

        public bool IsArchived { get; private set; }

        public AppArchivedHandler(ISensorsEnvironment sensorsEnvironment,
            IServerFeaturesValueSource serverFeaturesValuesSource,
            IDisableAgentPublisher disableAgentPublisher,
            Lazy<IInstrumentationState> instrumentationState)
        {

            _sensorsEnvironment = sensorsEnvironment;
            _serverFeaturesValuesSource = serverFeaturesValuesSource;

            // If the application is already archived at construction, ArchiveApplication does
            // nothing for the life of this instance.
            IsArchived = sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived;
            _disableAgentPublisher = disableAgentPublisher;
            _instrumentationState = instrumentationState;
        }

        public void ArchiveApplication()
        {
            if (!IsArchived) // only send and update once
            {
                try
                {
                    // Starts from the default settings and creates any null section before setting
                    // its flags, so no assignment below dereferences null.
                    var disabledFeatures = ServerFeatureConfig.GetDefaultSettings();
                    if (disabledFeatures.Features == null)
                        disabledFeatures.Features = new Features();
                    if (disabledFeatures.Features.Assess == null)
                        disabledFeatures.Features.Assess = new AssessFeatures();
                    disabledFeatures.Features.Assess.Enabled = false;
                    disabledFeatures.Features.Assess.Stacktraces = SaveStacktraces.NONE;
                    if (disabledFeatures.Features.Protect == null)
                        disabledFeatures.Features.Protect = new Protect.ProtectFeatures();
                    disabledFeatures.Features.Protect.Enabled = false;
                    disabledFeatures.Features.Protect.BotBlocker = false;
                    if (disabledFeatures.Features.Inventory == null)
                        disabledFeatures.Features.Inventory = new InventoryFeatures();
                    disabledFeatures.Features.Inventory.Activity = false;
                    disabledFeatures.Features.Inventory.Libraries = false;
                    disabledFeatures.Features.Inventory.MonitorDb = false;
                    disabledFeatures.Features.Inventory.MonitorLdap = false;
                    disabledFeatures.Features.Inventory.MonitorWebCalls = false;

                    // The same object is stored here and its Features passed on below, so both
                    // consumers see identical disabled values.
                    _sensorsEnvironment.ServerInfo.FeatureConfig = disabledFeatures;

                    _serverFeaturesValuesSource.UpdateServerFeatures(disabledFeatures.Features);

                    // A null instrumentation state only skips disabling the app domain; the
                    // disable notice is still published.
                    _instrumentationState.Value?.SetAppDomainToDisabled();
                    _disableAgentPublisher.DisableAgent(AppArchivedMessage);

                    Logger.Info(() => $"Telrario archived the application at '{_sensorsEnvironment.AppInfo.VirtualPath}'.  " +
                        $"This agent will not send further data for this application until the agent or server is restarted.");
                    // Status and flag are set last, so if any earlier step throws, IsArchived
                    // stays false and a later call repeats the whole sequence.
                    _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
                    IsArchived = true;
                }
                catch (Exception e)
                {
                    // The exception is logged and swallowed; callers can only tell by IsArchived
                    // remaining false.
                    Logger.Error(e, "Telrario archived the application but there was an error archiving.");
                    Logger.Error($"Application path was '{_sensorsEnvironment.AppInfo.VirtualPath}'");
                }
            }
        }
    }
}
