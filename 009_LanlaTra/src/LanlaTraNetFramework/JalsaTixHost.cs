/*
 * Brings sensors up inside a web application's AppDomain and reports whether that domain may be
 * analyzed. The constructor copies runtime facts (CLR type, IIS version, target framework, log
 * directory) once, and Initialize uses them. Initialize logs the environment, stops early on CLR2,
 * then obtains policy and config through the message client manager, pushes the config values into
 * the sensor value source and initializes the sensors. Every outcome (success, refusal or
 * exception) is recorded through SetAppDomainReady in objects resolved from the global container.
 * Logging is then re-initialized from configuration in a finally block. CreateInstance hands out
 * module instances from the injected resolver.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Web.Configuration;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Client;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Utilities;
using LanlaTraNetFramework.Abstractions;
using LanlaTraNetFramework.WebModule;
using DryIoc;

namespace LanlaTraNetFramework
{
    /// <summary>
    /// The top-level class of the application.  Owns all host services that provide
    /// message and control connectivity for the CLR Sensors framework.
    /// </summary>
    public class JalsaTixHost : IBaseTelrarioHost
    {
        private readonly InternalConfigValueSource internalConfigValueSource;
        private readonly IConfiguration config;
        private readonly IResolver resolver;
        private readonly MessageClientManager messageClientManager;
        private readonly IHttpRuntime httpRuntime;

        /// <summary>
        /// Holds only Clr2 or Clr4; set once in the constructor and checked at the start of
        /// Initialize.
        /// </summary>
        private readonly BaseTelrarioResponseModule.ClrType clrType;
        private readonly string iisVersion;
        private readonly Version targetFramework;
        private readonly string logDirectory;


        public JalsaTixHost(
            InternalConfigValueSource internalConfigValueSource, 
            IConfiguration config,
            IResolver resolver, 
            ILanlaTraRuntime sensorsRuntime,
            ITelrarioDirectoryProvider directoryProvider,
            MessageClientManager messageClientManager,
            IHttpRuntime httpRuntime)
        {
            this.internalConfigValueSource = internalConfigValueSource;
            this.config = config;
            this.resolver = resolver;
            this.messageClientManager = messageClientManager;
            this.httpRuntime = httpRuntime;

            // Any runtime that does not report CLR2 is treated as CLR4.
            clrType = sensorsRuntime.IsClr2 ? BaseTelrarioResponseModule.ClrType.Clr2 : BaseTelrarioResponseModule.ClrType.Clr4;
            iisVersion = sensorsRuntime.IisVersion;
            targetFramework = sensorsRuntime.TargetFramework;
            logDirectory = directoryProvider.LogDirectory;
        }

        /// <summary>
        /// Creates a <see cref="TelrarioModuleInstance"/> which will get called from the individual
        /// Telrario response modules.
        /// </summary>
        public TelrarioModuleInstance CreateInstance()
        {
            return resolver.Resolve<TelrarioModuleInstance>();
        }


        /// <summary>
        /// Initialize does the following:
        /// - logs the runtime environment
        /// - gets policy and config from the service and updates the config values
        /// - initializes the sensors with the policy
        /// </summary>
        /// <returns>if init was successful</returns>
        public bool Initialize()
        {
            try
            {
                Logging.LogAlways(() => $"Telrario Version: {Assembly.GetExecutingAssembly().GetName().Version}");
                Logging.LogAlways(() => $"Command Line: {Environment.CommandLine}");
                Logging.LogAlways(() => $"Server Path: '{CmdUtil.ServerPath}'");
                Logging.LogAlways(() => $"AppPool/User: '{Environment.UserName}'");
                Logging.LogAlways(() => $".NET CLR Version: {Environment.Version}");
                Logging.LogAlways(() => $"AppDomain FriendlyName: '{AppDomain.CurrentDomain.FriendlyName}'");

                // The method group is passed as a delegate, like the lambdas above.
                Logging.LogAlways(LogListLocation);

                // CLR2 is rejected before settings are added or the service is contacted, so a
                // CLR2 domain is marked ignored and never requests policy.
                if (clrType == BaseTelrarioResponseModule.ClrType.Clr2)
                {
                    Logging.LogWarning(
                        "Sensors attempted to attached to a CLR2 application, which is not supported, further loading will be suppressed.");
                    SetAppDomainReady(false);
                    return false;
                }
                
                // Sensor settings are added before the policy request and before the service
                // values below are applied.
                internalConfigValueSource.AddSensorsSettings();
                var configPolicy = GetPolicyAndConfig();
                // Null covers three cases from GetPolicyAndConfig: no response, a status other
                // than ShouldBeAnalyzed, or missing Config or Policy; each case has already been
                // logged.
                if (configPolicy == null)
                {
                    SetAppDomainReady(false);
                    return false;
                }

                var sensorConfigValueSource = resolver.Resolve<SensorConfigValueSource>();
                // The service's config values are applied before the summary below is logged and
                // before the sensors are initialized with the policy.
                sensorConfigValueSource.UpdateConfig(configPolicy.Config.Values);
                

                Logging.LogInfo(() =>
                    $"TelrarioHttpModule configured. " +
                    $"LogLevel: {Logging.LogLevel}, " +
                    $"Assess: {config.GetBoolValue("assess.enable")}, " +
                    $"Protect: {config.GetBoolValue("protect.enable")}, " +
                    $"Activity: {config.GetBoolValue("inventory.enable")}");

                var sensorsInitializer = resolver.Resolve<SensorsInitializer>();
                sensorsInitializer.Initialize(configPolicy);

                // The domain is marked ready only after sensor initialization returns without
                // throwing.
                SetAppDomainReady(true);

                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged and the domain is marked not analyzable, then the exception
                // is rethrown, so the caller sees the exception rather than a false result.
                Logging.LogError($"{nameof(JalsaTixHost)}.{nameof(Initialize)} Error: {ex}");
                SetAppDomainReady(false);
                throw;
            }
            finally
            {
                // Runs on the true path, on both false paths and on the exception path, so logging
                // is always re-initialized from "agent.logger.level" once Initialize ends.
                SetLogLevelFromConfiguration();
            }
        }

        /// <summary>
        /// Publishes startup information built from the resolved AppInfo and, in the same call,
        /// receives the policy and config. The result is usable only if it passes the three checks
        /// below.
        /// </summary>
        private ConfigPolicyDTO GetPolicyAndConfig()
        {
            var appInfo = resolver.Resolve<AppInfo>();
            var configPolicy = messageClientManager.PublishStartupAndGetPolicyAndConfig(appInfo);

            if (configPolicy == null)
            {
                Logging.LogError("TelrarioHttpModule: Error obtaining configuration from service. Disabling analysis.");
                return null;
            }
            // Any status other than ShouldBeAnalyzed, even with Config and Policy present, leads
            // to null and is logged at info level, not as an error.
            if (configPolicy.AppStatus != ApplicationStatus.ShouldBeAnalyzed)
            {
                Logging.LogInfo("TelrarioHttpModule: Application will not be analyzed. Application Status:{0}",
                    configPolicy.AppStatus);
                return null;
            }
            if (configPolicy.Config == null || configPolicy.Policy == null)
            {
                Logging.LogError(
                    "TelrarioHttpModule: Error either Config or Policy are not populated. Disabling analysis.");
                return null;
            }

            Logging.LogInfo(() => "TelrarioHttpModule: Application is NOT archived. Proceeding with analysis.");
            return configPolicy;
        }

        /// <summary>
        /// The log name is derived from "Module_" plus the ASP.NET name; for a name X, GetLogName
        /// receives "Module_X".
        /// </summary>
        private void SetLogLevelFromConfiguration()
        {
            var logger = config.GetStringValue("agent.logger.level");
            var friendlyName = LoggingUtil.GetAspNetName();
            Logging.Initialize(
                LoggingUtil.GetLogName("Module_" + friendlyName),
                Logging.ParseLogLevel(logger),
                logDirectory,
                config);
        }

        /// <summary>
        /// Uses the static DependencyInjection.Container instead of the injected resolver. The
        /// ignore flag is written before any other check, so it reflects canAnalyze even when the
        /// configuration is null.
        /// </summary>
        private void SetAppDomainReady(bool canAnalyze)
        {
            var agentContext = DependencyInjection.Container.Resolve<IAgentContext>();
            var statusReporter = DependencyInjection.Container.Resolve<SensorsInitState>();
            var context = DependencyInjection.Container.Resolve<IConfiguration>();

            statusReporter.ShouldIgnoreApplication = !canAnalyze;
            statusReporter.TargetFramework = this.targetFramework;

            // Header checking is copied only when the web configuration yields an
            // HttpRuntimeSection; otherwise IsHeaderCheckingEnabled is left untouched.
            var httpRuntimeSection =
                ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            if (httpRuntimeSection != null)
            {
                statusReporter.IsHeaderCheckingEnabled = httpRuntimeSection.EnableHeaderChecking;
                Logging.LogDebug(() => $"HttpRuntimeSection EnableHeaderChecking is set to: {statusReporter.IsHeaderCheckingEnabled}");
            }

            // With no configuration resolved, the agent context is not consulted and no completion
            // message is logged.
            if (context != null)
            {
                // If the agent context refuses the readiness value, the application is ignored
                // even when canAnalyze is true, and the completion message is skipped.
                if (!agentContext.SetAppDomainReady(canAnalyze))
                {
                    Logging.LogError(
                        "Could not verify IsAppDomainSetup field.  Application will be set to IsArchived.");
                    statusReporter.ShouldIgnoreApplication = true;
                    return;
                }

                statusReporter.ShouldIgnoreApplication = !canAnalyze;

                Logging.LogInfo(canAnalyze
                    ? $"TelrarioModule completed configuration and the AppDomain is setup for Telrario instrumentation."
                    : $"TelrarioModule completed configuration and the AppDomain will not be analyzed by Telrario.");
            }
        }

        /// <summary>
        /// Produces one line with the app path, pipeline mode, target framework, IIS version and
        /// pointer size (4 in a 32-bit process, 8 in a 64-bit process).
        /// </summary>
        private string LogListLocation()
        {
            return "AppDomain Path: " + httpRuntime.AppDomainAppPath + ". " +
                   $"IntegratedPipeline: {httpRuntime.UsingIntegratedPipeline}. " +
                   $"TargetFramework: {targetFramework}. " +
                   $"IIS: {iisVersion}. " +
                   $"IntPtr: {IntPtr.Size}";
        }
    }
}
