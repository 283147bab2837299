using System;
using System.Reflection;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform.Server;
using NLog;

namespace LanlaTra
{
    /// <summary>
    /// Start-up shared by the ASP.NET, OWIN and ASP.NET Core hosts: takes over logging, logs the
    /// runtime, runs the sensors initializer and tells the profiler whether this AppDomain may be
    /// instrumented.
    /// </summary>
    public class BaseTelrarioHost : IBaseTelrarioHost
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(BaseTelrarioHost));

        private readonly IConfiguration _configuration;
        private readonly StartupContext _startupContext;
        private readonly ILoggingUtil _loggingUtil;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly INetFrameworkVersionProvider _netFrameworkVersionProvider;
        private readonly IProfilerVersionProvider _profilerVersionProvider;
        private readonly Lazy<ISensorsInitializer> _sensorsInitializer;
        private readonly Lazy<IInstrumentationState> _instrumentationState;
        private readonly Lazy<SensorsInitState> _sensorsInitState;
        private readonly ILoggingConfigurationBridge _loggingConfigurationBridge;
        private readonly IServerPathFactory _serverPathFactory;
        private readonly NonDefaultConfigurationReporter _configurationReporter;

        protected BaseTelrarioHost(
            IConfiguration configuration,
            StartupContext startupContext,
            ILoggingUtil loggingUtil,
            IRuntimeUtil runtimeUtil,
            INetFrameworkVersionProvider netFrameworkVersionProvider,
            IProfilerVersionProvider profilerVersionProvider,
            Lazy<ISensorsInitializer> sensorsInitializer,
            Lazy<IInstrumentationState> instrumentationState,
            Lazy<SensorsInitState> sensorsInitState,
            ILoggingConfigurationBridge loggingConfigurationBridge,
            IServerPathFactory serverPathFactory,
            NonDefaultConfigurationReporter configurationReporter)
        {
            _configuration = configuration;
            _startupContext = startupContext;
            _loggingUtil = loggingUtil;
            _runtimeUtil = runtimeUtil;
            _netFrameworkVersionProvider = netFrameworkVersionProvider;
            _profilerVersionProvider = profilerVersionProvider;
            _sensorsInitializer = sensorsInitializer;
            _instrumentationState = instrumentationState;
            _sensorsInitState = sensorsInitState;
            _loggingConfigurationBridge = loggingConfigurationBridge;
            _serverPathFactory = serverPathFactory;
            _configurationReporter = configurationReporter;
        }

        /// <summary>
        /// Read when start-up failed: true ends the application through <see cref="TerminateApplication"/>.
        /// </summary>
        public virtual bool TerminateOnError => _configuration.GetBoolValue("agent.dotnet.terminate_on_startup_error");

        /// <summary>
        /// Returns true only when the sensors initialized and the AppDomain was marked ready. Any
        /// exception disables instrumentation and is rethrown.
        /// </summary>
        public virtual bool Initialize()
        {
            try
            {
                _loggingConfigurationBridge.TakeControlOfLogging(LoggingType.Sensors, _loggingUtil.GetAspNetName());

                LogEnvironment();

                return SetTelrarioEnabled(_sensorsInitializer.Value.Initialize());
            }
            catch (Exception e)
            {
                Logger.Error(e, $"{nameof(BaseTelrarioHost)}.{nameof(Initialize)} Error.");
                // Instrumentation is turned off before the rethrow, so a caller that swallows the
                // exception still leaves the application ignored.
                SetTelrarioEnabled(false);
                throw;
            }
        }

        /// <summary>
        /// Ends the process after a failed start-up when <see cref="TerminateOnError"/> is set.
        /// </summary>
        public virtual void TerminateApplication()
        {
            Environment.FailFast(null, new TelrarioFailFastException());
        }

        private void LogEnvironment()
        {
            Logger.Always($"Telrario Version: {Assembly.GetExecutingAssembly().GetName().Version}");
            Logger.Always($"Command Line: {Environment.CommandLine}");
            Logger.Always($"Server Path: '{_serverPathFactory.GetServerPath()}'");
            Logger.Always($"User: '{Environment.UserName}'");
            Logger.Always(_runtimeUtil.NetCore
                ? $".NET Core Version: {_runtimeUtil.NetCoreVersion}"
                : $".NET Framework Version: {_netFrameworkVersionProvider.GetInstalledVersion()}");
            Logger.Always($"OS Architecture: {_runtimeUtil.OsArchitectureString}, Process Architecture: {_runtimeUtil.ProcessArchitectureString}");

            var profiler = _profilerVersionProvider.GetCurrentTelrarioProfiler();
            Logger.Always($"Profiler: '{profiler?.FilePath}', Version: {profiler?.Version}");

            Logger.Always($"AppDomain FriendlyName: '{AppDomain.CurrentDomain.FriendlyName}'");
            Logger.Always($"Initializing TelrarioHost using: Application Name: '{_startupContext.ApplicationName}', Content Root Path: '{_startupContext.ApplicationRootPath}', Environment Name: '{_startupContext.EnvironmentName}'.");

            foreach (var result in _configurationReporter.GetNonDefaultKeys())
            {
                Logger.Always($"Configuration '{result.Key}': '{result.ResponseValue}' from {result.ProviderFriendlyName} {result.ProviderFriendlyMetadata}");
            }
        }

        /// <summary>
        /// Records whether the application should be ignored and returns the opposite. If the
        /// profiler flag cannot be set, the application is ignored even when enabled is true.
        /// </summary>
        private bool SetTelrarioEnabled(bool enabled)
        {
            var sensorsInitState = _sensorsInitState.Value;
            var instrumentationState = _instrumentationState.Value;

            var flagSet = enabled
                ? instrumentationState.SetAppDomainToReady()
                : instrumentationState.SetAppDomainToDisabled();

            if (!flagSet)
            {
                Logger.Error("Could not verify IsAppDomainSetup field.  Application will be set to IsArchived.");
                sensorsInitState.ShouldIgnoreApplication = true;
            }
            else
            {
                sensorsInitState.ShouldIgnoreApplication = !enabled;
                Logger.Info(enabled
                    ? "Telrario completed configuration and the AppDomain is setup for Telrario instrumentation."
                    : "Telrario completed configuration and the AppDomain will not be analyzed by Telrario.");
            }

            return !sensorsInitState.ShouldIgnoreApplication;
        }
    }
}
