/*
 * Runs the host's startup sequence. It logs process details, adds sensor settings to the internal
 * config source, and asks the message client for the application's status, policy and config. If
 * those come back usable, it pushes the config values into the sensor config source and
 * initializes the sensors. Every outcome, success or failure, is recorded through
 * SetTelrarioEnabled. Logging is re-initialized in a finally block after all of this, so the
 * configured log level is applied even when startup fails.
 */
using System;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Client;
using DryIoc;
using DalteNo.Utilities;
using DalteNo;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra
{
    public class BaseTelrarioHost : IBaseTelrarioHost
    {
        private readonly InternalConfigValueSource _internalConfigValueSource;
        private readonly IConfiguration _config;
        private readonly IResolver _container;
        private readonly StartupContext _startupContext;
        private readonly AppInfo _appInfo;
        private readonly MessageClientManager _messageClientManager;
        /// <summary>
        /// Read once from the directory provider at construction; only InitializeLogging uses it.
        /// </summary>
        private readonly string _logDirectory;

        /// <summary>
        /// Protected, so a derived host supplies these dependencies; TelrarioHostBuilder resolves
        /// that derived type from the container.
        /// </summary>
        protected BaseTelrarioHost(
            InternalConfigValueSource internalConfigValueSource,
            IConfiguration config,
            IResolver resolver,
            ITelrarioDirectoryProvider directoryProvider,
            StartupContext startupContext,
            AppInfo appInfo,
            MessageClientManager messageClientManager)
        {
            _internalConfigValueSource = internalConfigValueSource;
            _config = config;
            _container = resolver;
            _startupContext = startupContext;
            _appInfo = appInfo;
            _messageClientManager = messageClientManager;
            _logDirectory = directoryProvider.LogDirectory;
        }


        public virtual bool Initialize()
        {
            try
            {
                Logging.LogAlways(() => $"Telrario Version: {Assembly.GetExecutingAssembly().GetName().Version}");
                Logging.LogAlways(() => $"Command Line: {Environment.CommandLine}");
                Logging.LogAlways(() => $"Server Path: '{CmdUtil.ServerPath}'");
                Logging.LogAlways(() => $"User: '{Environment.UserName}'");
                Logging.LogAlways(() => $"AppDomain FriendlyName: '{AppDomain.CurrentDomain.FriendlyName}'");
                Logging.LogAlways(() => $"Initializing TelrarioHost using: Application Name: '{_startupContext.ApplicationName}', Content Root Path: '{_startupContext.ApplicationRootPath}', Environment Name: '{_startupContext.EnvironmentName}'.");

                // Runs before the service call, so the sensor settings are in the internal source
                // even when the application turns out not to be analyzed.
                _internalConfigValueSource.AddSensorsSettings();

                var configPolicyDto = PublishInitializationAndGetConfiguration();
                // Null covers three cases: no response from the service, a status other than
                // ACTIVE, or missing Config or Policy. All three disable the application and
                // return false without throwing.
                if (configPolicyDto == null)
                {
                    SetTelrarioEnabled(false);
                    return false;
                }

                var sensorConfigValueSource = _container.Resolve<SensorConfigValueSource>();
                // The service's config values are loaded here, before the sensors are initialized
                // below, since the sensors need them to be present.
                sensorConfigValueSource.UpdateConfig(configPolicyDto.Config.Values);

                Logging.LogAlways(() => "TelrarioHost configured. " +
                    $"LogLevel: {Logging.LogLevel}, " +
                    $"Assess: {_config.GetBoolValue("assess.enable")}, " +
                    $"Protect: {_config.GetBoolValue("protect.enable")}, " +
                    $"Activity: {_config.GetBoolValue("inventory.enable")}");

                // Sensors all need their configuration values before they are initialized,
                // and if there is an issue, they will throw.
                var sensors = _container.Resolve<SensorsInitializer>();
                sensors.Initialize(configPolicyDto);

                // This can still be false: SetTelrarioEnabled returns false if the agent context
                // cannot mark the AppDomain ready.
                return SetTelrarioEnabled(true);
            }
            catch (Exception e)
            {
                Logging.LogError($"{nameof(BaseTelrarioHost)}.{nameof(Initialize)} Error: {e}");
                SetTelrarioEnabled(false);
                // The application is disabled first, then the exception is rethrown so
                // TelrarioHostBuilder's catch block records the failed start.
                throw;
            }
            finally
            {
                // The log level is read from config, which includes the service's values only when
                // the success path got past UpdateConfig.
                InitializeLogging();
            }
        }

        private ConfigPolicyDTO PublishInitializationAndGetConfiguration()
        {
            ConfigPolicyDTO configPolicyDTO = _messageClientManager.PublishStartupAndGetPolicyAndConfig(_appInfo);
            if (configPolicyDTO is null)
            {
                Logging.LogError("TelrarioHost: Error obtaining configuration from service. Disabling analysis.");
                return null;
            }

            // A non-ACTIVE status is logged at info level, unlike the other two null returns,
            // which log errors.
            if (configPolicyDTO.AppStatus != ApplicationStatus.ACTIVE)
            {
                Logging.LogInfo($"TelrarioHost: Application will not be analyzed. Application Status: {configPolicyDTO.AppStatus}.");
                return null;
            }

            // After the request for the app status, we really shouldn't ever get null settings or policy, but just in case.
            if ((configPolicyDTO.Config == null) || (configPolicyDTO.Policy == null))
            {
                Logging.LogError("TelrarioHost: Error either Config or Policy are not populated. Disabling analysis.");
                return null;
            }

            Logging.LogInfo(() => "TelrarioHost: Application is NOT archived. Proceeding with analysis.");

            return configPolicyDTO;
        }

        private void InitializeLogging()
        {
            string logLevel = _config.GetStringValue("agent.logger.level");

            string aspName = LoggingUtil.GetAspNetName();
            // The log name is built from the ASP.NET name with a "Module_" prefix.
            string logName = LoggingUtil.GetLogName($"Module_{aspName}");

            Logging.Initialize(logName, Logging.ParseLogLevel(logLevel), _logDirectory, _config);
        }

        /// <summary>
        /// Returns the inverse of ShouldIgnoreApplication after updating it, so callers get true
        /// only when analysis will actually run.
        /// </summary>
        private bool SetTelrarioEnabled(bool enabled)
        {
            var agentContext = _container.Resolve<IAgentContext>();
            var sensorsInitState = _container.Resolve<SensorsInitState>();

            var configuration = _container.Resolve<IConfiguration>();
            // With no IConfiguration in the container, nothing is changed: the agent context is
            // not touched and the current flag is returned.
            if (configuration == null)
            {
                return !sensorsInitState.ShouldIgnoreApplication;
            }

            // If the AppDomain cannot be marked ready, the application is ignored even when
            // enabled is true, so Initialize returns false.
            if (!agentContext.SetAppDomainReady(enabled))
            {
                Logging.LogError("Could not verify IsAppDomainSetup field.  Application will be set to IsArchived.");
                sensorsInitState.ShouldIgnoreApplication = true;
            }
            else
            {
                // Example: enabled=false sets ShouldIgnoreApplication to true, and the method
                // returns false.
                sensorsInitState.ShouldIgnoreApplication = !enabled;
                Logging.LogInfo(enabled
                    ? "Telrario completed configuration and the AppDomain is setup for Telrario instrumentation."
                    : "Telrario completed configuration and the AppDomain will not be analyzed by Telrario.");
            }

            return !sensorsInitState.ShouldIgnoreApplication;
        }
    }
}
