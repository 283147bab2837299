/*
 * When the application is reported archived, puts the agent into a dormant state for it. The
 * constructor reads the application's current status, so a handler built for an application that
 * is already archived starts with IsArchived true. ArchiveApplication then builds a feature config
 * with every assess, protect and inventory switch it touches turned off. It stores that config on
 * the shared server info, pushes the same features to the value source, disables instrumentation
 * for the app domain and publishes a disable message.
 */
using System;
using DalteNo;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Startup.Platform;
using NLog;

namespace LanlaTra.Product.Shared.Reporting
{
	public class AppArchivedHandler : IAppArchivedHandler
	{
		public const string AppArchivedMessage = "Application Archived on Telrario website";
		
		public bool IsArchived { get; private set; }
		
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppArchivedHandler));
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly IServerFeaturesValueSource _serverFeaturesValuesSource;
		private readonly IDisableAgentPublisher _disableAgentPublisher;
		private readonly Lazy<IInstrumentationState> _instrumentationState;

		public AppArchivedHandler(ISensorsEnvironment sensorsEnvironment, IServerFeaturesValueSource serverFeaturesValuesSource, IDisableAgentPublisher disableAgentPublisher, Lazy<IInstrumentationState> instrumentationState)
		{
			_sensorsEnvironment = sensorsEnvironment;
			_serverFeaturesValuesSource = serverFeaturesValuesSource;
			_disableAgentPublisher = disableAgentPublisher;
			// Seeded from the status at construction, so ArchiveApplication does nothing for an
			// application that was archived before this handler existed.
			IsArchived = sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived;
			_instrumentationState = instrumentationState;
		}
		
		/// <summary>
		///     Stops the agent from doing anything at all including any logging nor instrumentation.  Leaving the agent in a dormant mode
		///     until the agent is restarted.
		/// </summary>
		public void ArchiveApplication()
		{
			// Makes repeat calls no-ops. If an earlier call threw, the flag is still false and the
			// next call runs the whole sequence again.
			if (IsArchived)
			{
				return;
			}

			try
			{
				var noFeatureConfig = ServerFeatureConfig.GetDefaultSettings();
				// The default settings may leave these sub-objects null, so each is created before
				// its switches are set, to avoid a NullReferenceException.
				noFeatureConfig.Features ??= new Features();
				noFeatureConfig.Features.Assess ??= new AssessFeatures();
				noFeatureConfig.Features.Assess.Enabled = false;
				noFeatureConfig.Features.Assess.Stacktraces = SaveStacktraces.NONE;
				noFeatureConfig.Features.Protect ??= new ProtectFeatures();
				noFeatureConfig.Features.Protect.Enabled = false;
				noFeatureConfig.Features.Protect.BotBlocker = false;
				noFeatureConfig.Features.Inventory ??= new();
				noFeatureConfig.Features.Inventory.Activity = false;
				noFeatureConfig.Features.Inventory.MonitorWebCalls = false;
				noFeatureConfig.Features.Inventory.MonitorDb = false;
				noFeatureConfig.Features.Inventory.MonitorLdap = false;
				noFeatureConfig.Features.Inventory.Libraries = false;

				_sensorsEnvironment.ServerInfo.FeatureConfig = noFeatureConfig;

				_serverFeaturesValuesSource.UpdateServerFeatures(noFeatureConfig.Features);

				// The lazy state is resolved only here, at archive time. A null Value is tolerated
				// and only skips disabling the app domain.
				var instrumentationState = _instrumentationState.Value;
				instrumentationState?.SetAppDomainToDisabled();
				_disableAgentPublisher.DisableAgent(AppArchivedMessage);
				Logger.Info(() => "Telrario archived the application at '" + _sensorsEnvironment.AppInfo.VirtualPath + "'.  This agent will not send further data for this application until the agent or server is restarted.");
				// Status and flag are set last, so they change only when every earlier step has
				// completed without throwing.
				_sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
				IsArchived = true;
			}
			catch (Exception e)
			{
				// The exception is logged and swallowed. Settings already applied before the
				// failure stay applied, while IsArchived stays false.
				Logger.Error(e, "Telrario archived the application but there was an error archiving.");
				Logger.Error("Application path was '" + _sensorsEnvironment.AppInfo.VirtualPath + "'");
			}
		}
	}
}
