namespace LanlaTra.Owin.Framework
{
    using Autofac;
    using DalteNo;
    using DalteNo.Autofac;
    using DalteNo.Configurations;
    using DalteNo.Configurations.Internals.Helpers;
    using DalteNo.Logs;
    using DalteNo.Utilities;
    using LanlaTra.Instrumentation.Profiler;
    using LanlaTra.Model;
    using LanlaTra.Owin.Instrumentation.DiagnosticTimings;
    using LanlaTra.Product.Assess.RouteCoverage;
    using EvraRel.Reflection;
    using LanlaTra.Startup;
    using LanlaTra.Startup.Platform.Server;
    using LanlaTra.Utilities;
    using LanlaTraNetFramework.Product.Assess.RouteCoverage;
    using System;
    using NLog;
    using ICatPrinter = LanlaTra.Utilities.ICatPrinter;

    /// <summary>
    /// A specalization of TelrarioOverlord which controls the installation of overlord from the perspective of an
    /// OWIN pipeline. Analogous specializations of overlord control the installation of overlord from the
    /// perspective of a normal IIS application.
    /// </summary>
    public class TelrarioOwinHost : BaseTelrarioHost
    {
        /// <summary>
        /// One static logger is shared by every host instance.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioOwinHost");

        private readonly IScopeFactory _scopeFactory;

        private readonly TargetFrameworkVersionParser _frameworkVersionParser;

        private readonly ICatPrinter _catPrinter;

        private readonly IEnvironmentConfigPathPrinter _environmentConfigPathPrinter;

        /// <summary>
        /// Creates a new instance of the <see cref="TelrarioOwinHost"/> class. 
        /// </summary>
        /// <param name="config"></param>
        /// <param name="startupContext"></param>
        /// <param name="loggingUtil"></param>
        /// <param name="catPrinter"></param>
        /// <param name="scopeFactory"></param>
        /// <param name="sensorsInitializer"></param>
        /// <param name="runtimeUtil"></param>
        /// <param name="instrumentationState"></param>
        /// <param name="sensorsInitState"></param>
        /// <param name="netFrameworkVersionProvider"></param>
        /// <param name="profilerVersionProvider"></param>
        /// <param name="frameworkVersionParser"></param>
        /// <param name="loggingConfigurationBridge"></param>
        /// <param name="serverPathFactory"></param>
        /// <param name="configurationReporter"></param>
        /// <param name="environmentConfigPathPrinter"></param>
        public TelrarioOwinHost(IConfiguration config,
                                StartupContext startupContext,
                                ILoggingUtil loggingUtil,
                                IRuntimeUtil runtimeUtil,
                                INetFrameworkVersionProvider netFrameworkVersionProvider,
                                IProfilerVersionProvider profilerVersionProvider,
                                ICatPrinter catPrinter,
                                IScopeFactory scopeFactory,
                                Lazy<ISensorsInitializer> sensorsInitializer,
                                Lazy<IInstrumentationState> instrumentationState,
                                Lazy<SensorsInitState> sensorsInitState,
                                TargetFrameworkVersionParser frameworkVersionParser,
                                ILoggingConfigurationBridge loggingConfigurationBridge,
                                IServerPathFactory serverPathFactory,
                                NonDefaultConfigurationReporter configurationReporter,
                                IEnvironmentConfigPathPrinter environmentConfigPathPrinter
                                )
            : base(config,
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
            _scopeFactory = scopeFactory;
            _frameworkVersionParser = frameworkVersionParser;
            _catPrinter = catPrinter;
            _environmentConfigPathPrinter = environmentConfigPathPrinter;
        }

        /// <summary>
        /// Start up overlord the module is starting up.
        /// </summary>
        /// <returns>If overlord was successfully started up </returns>
        public override bool Initialize()
        {
            bool isInitialized;
            try
            {
                // Any exception from base startup or the debug message below is caught, logged and
                // reported as a failed start instead of reaching the caller.
                isInitialized = base.Initialize();

                // The framework name is read and parsed inside the lambda, so that work happens
                // only when the message is built.
                Logger.Debug(() =>
                {
                    string targetFrameworkVersion = AppDomain.CurrentDomain.SetupInformation.TargetFrameworkName;
                    // A null or unparsable target framework name logs as '0.0', the value of an
                    // empty Version.
                    System.Version targetFrameworkQuirksLevel = _frameworkVersionParser.TryParse(targetFrameworkVersion, out var version) ? version : new System.Version();
                    return $"Target Version (Quirks Level): '{targetFrameworkQuirksLevel}'";
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error in TelrarioOwinHost.Initialize.");
                isInitialized = false;
            }

            // A success or failure banner is always shown, whichever path set the result.
            if (isInitialized)
            {
                _catPrinter.DisplaySuccess();
            }
            else
            {
                _catPrinter.DisplayFailure();
            }

            // The config path is printed after the banner on both success and failure.
            _environmentConfigPathPrinter.Print();

            return isInitialized;
        }

        /// <summary>
        /// Creates an instance of the TelrarioMiddleware
        /// </summary>
        /// <param name="httpConfigurationAccessor">The Http Configuration</param>
        /// <returns></returns>
        public WrappedTelrarioOwinMiddleware CreateMiddleware(HttpConfigurationAccessor httpConfigurationAccessor)
        {
            // Create the scope and populate it with the Configured Http Application.
            // This method for populating the application is the OWIN Specific method. 
            IScope scope = _scopeFactory.Create(null);
            // The build context is initialized before the middleware is resolved from the same
            // scope, so anything there that reads it already sees the accessor. Each call creates
            // its own scope, so each middleware gets its own build context.
            scope.Resolve<IApplicationBuildContext>().InitializeFromApplication(httpConfigurationAccessor);
            // Web API route discovery (DiscoverWebApiRoutesJob) explores the application's Web API
            // configuration once it is published; under OWIN the start has it before any request.
            // As WebApiInvokeCallbackAction, it publishes only while route coverage is on.
            if (httpConfigurationAccessor != null && RouteCoverageUtils.IsEnabled(scope.Resolve<IConfiguration>()))
            {
                scope.Resolve<IWebApiConfigurationPublisher>().OnHttpConfigurationReady(httpConfigurationAccessor.Instance);
            }
            return scope.Resolve<WrappedTelrarioOwinMiddleware>();
        }

        /// <summary>
        /// Terminate the process as a result of a fatal exception.
        /// </summary>
        public override void TerminateApplication()
        {
            // The exception text goes to standard error first because Exit ends the process and
            // nothing after it runs. The process exits with code 31.
            System.Console.Error.WriteLine(new TelrarioFailFastException().ToString());
            System.Environment.Exit(31);
        }
    }
}
