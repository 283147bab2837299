/*
 * Starts the user-hosted .NET Framework module: it resolves the module instance from the injected
 * container and runs a staged startup that decides whether this AppDomain is analyzed. Initialize
 * brings up logging from local settings, sets up the global Config and message client, publishes
 * startup to the service, applies the configuration and policy it returns, and only then starts
 * sensors and RASP. Logging is re-initialized at several points so the level follows local,
 * web.config and then server settings. Every exit path ends in SetModuleEnabled, which records the
 * outcome on shared state resolved from the static DependencyInjection.Container rather than the
 * injected resolver.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using DalteNo;
using DalteNo.Configurations.ValueSources;
using LanlaTra;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Model;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Utilities;
using LanlaTra.WebModule;
using LanlaTra.Plugins.Rasp;
using DryIoc;

namespace LanlaTra
{
    /// <summary>
    /// Implementation of Telrario Host for the User-Hosted .NET Framework Module
    /// </summary>
    public class JalsaTixHost : IBaseTelrarioHost
    {
        /// <summary>
        /// Sensor settings are added to this source in Initialize before Config.Initialize runs, so
        /// they are part of the global config from the start.
        /// </summary>
        private readonly InternalConfigValueSource _internalConfigValueSource;
        private readonly Config _config;
        private readonly IResolver _container;
        /// <summary>
        /// Used only for the CLR2 gate in Initialize.
        /// </summary>
        private readonly BaseTelrarioResponseModule.ClrType _clrType;
        private readonly string _iisVersion;
        private readonly Version _targetFramework;

        /// <summary>
        /// Constructor for the JalsaTixHost. This should create the host, but not do any work with it.
        /// </summary>
        public JalsaTixHost(InternalConfigValueSource internalConfigValueSource, Config config, IResolver resolver, ILanlaTraRuntime sensorsRuntime)
        {
            _internalConfigValueSource = internalConfigValueSource;
            _config = config;
            _container = resolver;
            // For example, a runtime reporting IsClr2 = true maps to ClrType.Clr2, and any other
            // runtime maps to Clr4.
            _clrType = sensorsRuntime.IsClr2 ? BaseTelrarioResponseModule.ClrType.Clr2 : BaseTelrarioResponseModule.ClrType.Clr4;
            _iisVersion = sensorsRuntime.IisVersion;
            _targetFramework = sensorsRuntime.TargetFramework;
        }

        /// <summary>
        /// Create the TelrarioModuleInstance.  Telrario instrumentation will begin once this is created.
        /// </summary>
        public TelrarioModuleInstance CreateInstance()
        {
            // The host keeps no reference to the resolved instance; its lifetime is whatever the
            // injected resolver's registration gives it.
            return _container.Resolve<TelrarioModuleInstance>();
        }

        /// <summary>
        /// Initialize must be called to start analysis once the TelrarioModuleInstance is created.  This method will
        /// start registration with Assess, and create the on-disk sensors from structures which have not
        /// yet been instrumented.
        /// </summary>
        public bool Initialize()
        {
            // Any exception in the sequence below is caught, so the module is disabled and false
            // is returned rather than the error reaching the caller.
            try
            {
                // if the version changes, do the logging and read from config as soon as I can to support debug
                InitializeLogging();

                _internalConfigValueSource.AddSensorsSettings();

                Config.Initialize(_config);

                // Must come before PublishInitializationAndGetConfiguration, which talks to the
                // service through MessageClientManager.
                MessageClientManager.Initialize(_container.Resolve<IMessageClient>());

                InitializeLogging(); // redo logging now since we should have config that the user sets in their web.config

                // A null result covers three cases: no response, an application status other than
                // Configure, or a missing Config or Policy.
                ConfigPolicyDTO configPolicy = PublishInitializationAndGetConfiguration();
                if (configPolicy == null)
                {
                    SetModuleEnabled(false);
                    return false;
                }

                // Server values are applied before the CLR2 check, so
                // agent.dotnet.enable_clr2_analysis can be set from the server.
                InitializeConfigAndLogging(configPolicy.Config);

                // On a Clr4 runtime this is skipped at once; on Clr2 the module is disabled unless
                // the setting is true.
                if (_clrType == BaseTelrarioResponseModule.ClrType.Clr2 && !_config.GetBoolValue("agent.dotnet.enable_clr2_analysis"))
                {
                    Logging.LogAlways(LoggingLevel.Info, "Clr2Enabled set to false, skipping analysis.  TelrarioModule should not be loaded.");
                    SetModuleEnabled(false);
                    return false;
                }

                // Sensors are only initialized once every gate above has passed, and they receive
                // the full config and policy.
                _container.Resolve<SensorsInitializer>().Initialize(configPolicy);

                RaspManager.Configure(_container.Resolve<RaspManager>());

                // Enabling is the last step, so a failure in sensor or RASP setup leaves the
                // module disabled through the catch block.
                SetModuleEnabled(true);

                return true;
            }
            catch (Exception e)
            {
                Logging.LogError("Error initializing TelrarioModule. Application will not be analyzed. Error:{0}. StackTrace:{1}", e.Message, e.StackTrace);
                SetModuleEnabled(false);
                return false;
            }
        }

        /// <summary>
        /// Records the enabled outcome on shared state resolved from the static container. The
        /// final ShouldIgnoreApplication is !enabled, except that it becomes true whenever
        /// SetAppDomainReady fails, even when enabled is true.
        /// </summary>
        private void SetModuleEnabled(bool enabled)
        {
            var agentContext = Resolver.Resolve<IAgentContext>(DependencyInjection.Container);
            var sensorsInitState = Resolver.Resolve<global::LanlaTra.Sensors.SensorsInitState>(DependencyInjection.Container);
            var config = Resolver.Resolve<IConfig>(DependencyInjection.Container);

            // Set before the checks below so the value holds even when no IConfig is resolved.
            sensorsInitState.ShouldIgnoreApplication = !enabled;
            sensorsInitState.TargetFramework = _targetFramework;

            // The HttpRuntimeSection gets enableHeaderChecking, which is used to determine if
            // the Http Header Injection attack is active.
            if (ConfigurationManager.GetSection("system.web/httpRuntime") is System.Web.Configuration.HttpRuntimeSection runtimeSection)
            {
                // Only written when the httpRuntime section exists; otherwise the existing value
                // on the init state is kept.
                sensorsInitState.IsHeaderCheckingEnabled = runtimeSection.EnableHeaderChecking;
                Logging.LogDebug("HttpRuntimeSection EnableHeaderChecking is set to: {0}", sensorsInitState.IsHeaderCheckingEnabled);
            }

            if (config != null)
            {
                // A false result here overrides enabled, so the application is ignored and the
                // success message below is not logged.
                if (!agentContext.SetAppDomainReady(enabled))
                {
                    Logging.LogError("Could not verify IsAppDomainSetup field.  Application will be set to IsArchived.");
                    sensorsInitState.ShouldIgnoreApplication = true;
                    return;
                }

                sensorsInitState.ShouldIgnoreApplication = !enabled;
                Logging.LogAlways(LoggingLevel.Info, enabled ? "TelrarioModule completed configuration and the AppDomain is setup for Telrario instrumentation." : "TelrarioModule completed configuration and the AppDomain will not be analyzed by Telrario.");
            }
        }

        /// <summary>
        /// Pushes the server-sent values into SensorConfigValueSource, reapplies the log level from
        /// them, and lets the message client react if it implements IHandleConfigChange.
        /// </summary>
        private void InitializeConfigAndLogging(SensorConfigDTO sensorConfig)
        {
            _container.Resolve<SensorConfigValueSource>().UpdateConfig(sensorConfig.Values);

            var messageClient = _container.Resolve<IMessageClient>();

            InitializeLogging(); // change level if the user changed it on the server
            (messageClient as IHandleConfigChange)?.ChangeConfig(_config);

            // The flags are read after the update above, so they show the server-applied values.
            Logging.LogInfo("TelrarioHttpModule configured. LogLevel:{0}, Assessment:{1}, Defend:{2}, Activity:{3}", Logging.LogLevel, _config.GetBoolValue("assess.enable"), _config.GetBoolValue("protect.enable"), _config.GetBoolValue("inventory.enable"));
        }

        /// <summary>
        /// Called several times during Initialize: the first call creates the log, and later calls
        /// only change the level when it differs. For example, initializing at "debug" and then
        /// reading "error" calls SetLogLevel, while reading "debug" again does nothing.
        /// </summary>
        private void InitializeLogging()
        {
            // Used as the level when no config object was supplied.
            string logLevel = "info";
            if (_config != null)
            {
                // use @global because this is used to set up logging as soon as possible before the server/app level config is sent onto the agent
                logLevel = _config.GetStringValue("agent.logger.level");
            }

            if (!Logging.IsInitialized)
            {
                var aspNetName = LoggingUtil.GetAspNetName();
                // The log name is built from "Module_" plus the ASP.NET name from LoggingUtil.
                Logging.Initialize(LoggingUtil.GetLogName("Module_" + aspNetName), Logging.ParseLogLevel(logLevel));
                Logging.LogAlways(LoggingLevel.Info, "Logging initialized to " + logLevel);
            }
            else if (Logging.IsInitialized && Logging.LogLevel != Logging.ParseLogLevel(logLevel))
            {
                Logging.SetLogLevel(logLevel);
                Logging.LogInfo("Log level changed to " + logLevel);
            }
        }

        /// <summary>
        /// Returns the service response only when it exists, has status Configure and carries both
        /// Config and Policy; each failure is logged and gives null.
        /// </summary>
        private ConfigPolicyDTO PublishInitializationAndGetConfiguration()
        {
            var appInfo = _container.Resolve<AppInfo>();
            Logging.LogInfo($"TelrarioHttpModule: Initializing TelrarioResponseModule version: {Assembly.GetExecutingAssembly().GetName().Version}. " +
                            $"Server: {CmdUtil.ServerPath}. App: { HttpRuntime.AppDomainAppPath }. " +
                            $".NET Framework Version: '{Environment.Version}'. " +
                            $"AppPool/User: '{WindowsIdentity.GetCurrent().Name}'. AppDomain.FriendlyName: '{AppDomain.CurrentDomain.FriendlyName}'. " +
                            $"IntegratedPipeline: {HttpRuntime.UsingIntegratedPipeline}. " +
                            $"TargetFramework: {_targetFramework}. " +
                            $"IIS:{_iisVersion}. " +
                            $"IntPtr: {IntPtr.Size}");

            var configPolicy = MessageClientManager.PublishStartupAndGetPolicyAndConfig(appInfo, false);
            if (configPolicy == null)
            {
                Logging.LogError("TelrarioHttpModule: Error obtaining configuration from service. Disabling analysis.");
                return null;
            }

            // Any status other than Configure, not only an archived one, stops analysis.
            if (configPolicy.AppStatus != ApplicationStatus.Configure)
            {
                Logging.LogAlways(LoggingLevel.Info, "TelrarioHttpModule: Application will not be analyzed. Application Status:{0}", configPolicy.AppStatus);
                return null;
            }

            // Both parts are needed: Config goes to InitializeConfigAndLogging and the whole
            // object goes to SensorsInitializer.
            if (configPolicy.Config == null || configPolicy.Policy == null)
            {
                Logging.LogError("TelrarioHttpModule: Error either Config or Policy are not populated. Disabling analysis.");
                return null;
            }

            Logging.LogInfo("TelrarioHttpModule: Application is NOT archived. Proceeding with analysis.");

            return configPolicy;
        }
    }
}
