/*
 * Hosts the agent inside an ASP.NET Core process on top of BaseTelrarioHost. Initialize runs the
 * base initialization and turns any exception into a failed result. Afterwards it always writes
 * the version notification and a success or failure display. CreateTelrarioMiddleware opens a new
 * scope, prepares that scope's build context from the application builder, and resolves the
 * middleware from the same scope.
 */
using System;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform.Server;
using LanlaTra.Utilities;
using JalveMex.DiagnosticTimings;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Builder;
using NLog;

namespace JalveMex
{
	public class TelrarioNetCoreHost : BaseTelrarioHost
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioNetCoreHost");
		private readonly ICatPrinter _catPrinter;
		private readonly IScopeFactory _scopeFactory;
		private readonly INetCoreEndOfLifeNotifier _netCoreEndOfLifeNotifier;

		public TelrarioNetCoreHost(
			IConfiguration configuration,
			ICatPrinter catPrinter,
			StartupContext startupContext,
			ILoggingUtil loggingUtil,
			IRuntimeUtil runtimeUtil,
			INetFrameworkVersionProvider netFrameworkVersionProvider,
			IProfilerVersionProvider profilerVersionProvider,
			IScopeFactory scopeFactory,
			Lazy<ISensorsInitializer> sensorsInitializer,
			Lazy<IInstrumentationState> instrumentationState,
			Lazy<SensorsInitState> sensorsInitState,
			ILoggingConfigurationBridge loggingConfigurationBridge,
			IServerPathFactory serverPathFactory,
			INetCoreEndOfLifeNotifier netCoreEndOfLifeNotifier,
			NonDefaultConfigurationReporter configurationReporter)
			: base(configuration, startupContext, loggingUtil, runtimeUtil, netFrameworkVersionProvider, profilerVersionProvider, sensorsInitializer, instrumentationState, sensorsInitState, loggingConfigurationBridge, serverPathFactory, configurationReporter)
		{
			_catPrinter = catPrinter;
			_scopeFactory = scopeFactory;
			_netCoreEndOfLifeNotifier = netCoreEndOfLifeNotifier;
		}


		/// <summary>
		/// Returns false both when the base reports failure and when it throws. The exception is
		/// logged, not rethrown.
		/// </summary>
		public override bool Initialize()
		{
			var success = false;

			try
			{
				success = base.Initialize();
			}
			catch (Exception e)
			{
				Logger.Error(e, "Error in TelrarioNetCoreHost.Initialize");
			}
			finally
			{
				// This is in finally, so the notification and the display happen whether base
				// initialization succeeded, failed or threw. success stays false unless
				// base.Initialize returned true.
				_netCoreEndOfLifeNotifier.WriteVersionNotification();

				if (success)
				{
					_catPrinter.DisplaySuccess();
				}
				else
				{
					_catPrinter.DisplayFailure();
				}
			}
			
			return success;
		}

		public WrappedTelrarioMiddleware CreateTelrarioMiddleware(
			IApplicationBuilder applicationBuilder)
		{
			// Both resolutions below use this one scope, which is not disposed here. The build
			// context is initialized from the builder before the middleware is resolved.
			var scope = _scopeFactory.Create(null);

			var applicationBuildContext = scope.Resolve<IApplicationBuildContext>();
			applicationBuildContext.InitializeFromApplicationBuilder(applicationBuilder);

			var middleware = scope.Resolve<WrappedTelrarioMiddleware>();
			return middleware;
		}
	}
}
