/*
 * Extends the shared host with .NET Core startup reporting and middleware creation. Initialize
 * runs the base initialization and turns any exception into a false result. It then always writes
 * the end-of-life version notification, shows a success or failure banner matching the result, and
 * prints the environment config path. CreateTelrarioMiddleware opens a new dependency scope on
 * each call and prepares that scope's application build context from the given
 * IApplicationBuilder. It then resolves the middleware from the same scope.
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
using JalveMex.Instrumentation.DiagnosticTimings;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Builder;
using NLog;
using ICatPrinter = LanlaTra.Utilities.ICatPrinter;

namespace JalveMex.Framework
{
    public class TelrarioNetCoreHost : BaseTelrarioHost
    {
        private static readonly ILogger Logger =
            NLogManager.CreateLogger(nameof(TelrarioNetCoreHost));

        private readonly ICatPrinter _catPrinter;
        private readonly IScopeFactory _scopeFactory;
        private readonly INetCoreEndOfLifeNotifier _netCoreEndOfLifeNotifier;
        private readonly IEnvironmentConfigPathPrinter _environmentConfigPathPrinter;

        /// <summary>
        /// Most dependencies are handed to the base host; only the four that this class uses are
        /// kept in fields.
        /// </summary>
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
            NonDefaultConfigurationReporter configurationReporter,
            IEnvironmentConfigPathPrinter environmentConfigPathPrinter)
            : base(
                  configuration,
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
            _catPrinter = catPrinter;
            _scopeFactory = scopeFactory;
            _netCoreEndOfLifeNotifier = netCoreEndOfLifeNotifier;
            _environmentConfigPathPrinter = environmentConfigPathPrinter;
        }

        public override bool Initialize()
        {
            bool result;

            // Catching here means a failing base initialization still reaches the notification,
            // banner and path printing below instead of propagating.
            try
            {
                result = base.Initialize();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in TelrarioNetCoreHost.Initialize");
                result = false;
            }

            _netCoreEndOfLifeNotifier.WriteVersionNotification();

            if (result)
            {
                _catPrinter.DisplaySuccess();
            }
            else
            {
                _catPrinter.DisplayFailure();
            }

            _environmentConfigPathPrinter.Print();

            return result;
        }

        public WrappedTelrarioMiddleware CreateTelrarioMiddleware(
            IApplicationBuilder applicationBuilder)
        {
            // Each call creates a new scope, and both resolutions below use that scope.
            var scope = _scopeFactory.Create(null);

            var context = scope.Resolve<IApplicationBuildContext>();
            // Initialization comes before the middleware is resolved, so the scope's context is
            // already set up from applicationBuilder when the middleware is created.
            context.InitializeFromApplicationBuilder(applicationBuilder);

            return scope.Resolve<WrappedTelrarioMiddleware>();
        }
    }
}
