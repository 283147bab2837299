/*
 * Acts as the agent host for System.Web applications by extending BaseTelrarioHost. It passes most
 * dependencies to the base and keeps the HTTP runtime, factories for pipeline hooks and per-module
 * instances, and the sensors init state. Initialize logs the hosting environment and runs the base
 * initialization. Only when that succeeds does it copy the httpRuntime section's
 * EnableHeaderChecking setting into the sensors init state. Any exception during initialization is
 * logged and reported as a false result rather than thrown.
 */
using System;
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.AspNet.WebModule;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Startup;
using DalteNo;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTraNetFramework.Framework;
using NLog;
using DalteNo.Configurations;
using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.AspNet
{
    public class JalsaTixHost : BaseTelrarioHost
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("JalsaTixHost");
        private readonly IHttpRuntime _httpRuntime;
        private readonly Func<IAspNetPipelineHooks> _aspNetPipelineHooksFactory;
        private readonly Func<TelrarioModuleInstance> _moduleInstanceFactory;
        private readonly string _iisVersion;
        private readonly Version _targetFramework;
        private readonly Lazy<SensorsInitState> _sensorsInitState;
        
        public JalsaTixHost(
            IConfiguration config, 
            StartupContext startupContext, 
            ILoggingUtil loggingUtil,
            IRuntimeUtil runtimeUtil,
            INetFrameworkVersionProvider netFrameworkVersionProvider,
            IProfilerVersionProvider profilerVersionProvider,
            Lazy<ISensorsInitializer> sensorsInitializer,
            Lazy<IInstrumentationState> instrumentationState,
            Lazy<SensorsInitState> sensorsInitState,
            IHttpRuntime httpRuntime, 
            Func<IAspNetPipelineHooks> aspNetPipelineHooksFactory, 
            ILoggingConfigurationBridge loggingConfigurationBridge,
            IServerPathFactory serverPathFactory,
            NonDefaultConfigurationReporter configurationReporter,
            Func<TelrarioModuleInstance> moduleInstanceFactory)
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
            _httpRuntime = httpRuntime;
            _aspNetPipelineHooksFactory = aspNetPipelineHooksFactory;
            _moduleInstanceFactory = moduleInstanceFactory;
            // IISVersion may be null; the null-conditional keeps that from throwing, and the
            // environment log line then shows an empty IIS value.
            _iisVersion = httpRuntime.IISVersion?.ToString();
            _targetFramework = httpRuntime.TargetFramework;
            // The same Lazy is also handed to the base constructor, so the state written by
            // InitializeHeaderChecking is the instance shared with the base.
            _sensorsInitState = sensorsInitState;
        }

        public IAspNetPipelineHooks CreateHooks()
        {
            // The injected factory runs on every call, so whether callers get a fresh hooks object
            // depends on how that factory was registered.
            return _aspNetPipelineHooksFactory();
        }

        /// <summary>
        /// Each response module (TelrarioResponseModule4) gets its own instance from the host's container.
        /// </summary>
        public TelrarioModuleInstance CreateInstance()
        {
            return _moduleInstanceFactory();
        }

        public override bool Initialize()
        {
            try
            {
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this logs the
                // process bitness.
                Logger.Always($"AppDomain Path: {_httpRuntime.AppDomainAppPath}. " +
                              $"IntegratedPipeline: {_httpRuntime.UsingIntegratedPipeline}. " +
                              $"TargetFramework: {_targetFramework}. " +
                              $"IIS: {_iisVersion}. " +
                              $"IntPtr: {IntPtr.Size}");

                var initialized = base.Initialize();

                // Header checking is read only after a successful base initialization; when the
                // base returns false, the sensors state is left untouched.
                if (initialized)
                {
                    InitializeHeaderChecking();
                }

                return initialized;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Initialize Error.");
            }

            return false;
        }

        private void InitializeHeaderChecking()
        {
            // Reading Value creates the lazy state here if nothing has created it yet.
            var sensorInitState = _sensorsInitState.Value;

            if (sensorInitState == null || sensorInitState.ShouldIgnoreApplication)
            {
                return;
            }
            
            // GetSection returns object; if the section is missing or of another type, the pattern
            // fails and IsHeaderCheckingEnabled keeps its previous value.
            if (System.Configuration.ConfigurationManager.GetSection("system.web/httpRuntime") is System.Web.Configuration.HttpRuntimeSection section)
            {
                sensorInitState.IsHeaderCheckingEnabled = section.EnableHeaderChecking;

                Logger.Debug(() =>
                    $"HttpRuntimeSection EnableHeaderChecking is set to: {sensorInitState.IsHeaderCheckingEnabled}");
            }
        }
    }
}
