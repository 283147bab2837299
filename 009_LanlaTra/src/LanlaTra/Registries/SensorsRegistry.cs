/*
 * Registers the sensor services with a DryIoc container, mapping interfaces to implementations,
 * most of them as singletons so one instance is shared per container. Background jobs are
 * registered under SensorBackgroundJobType service keys so each one can be resolved on its own.
 * Each protect rule is added to the unkeyed IConfigurableProtectRule registrations, and some are
 * also registered under their concrete type. A final factory delegate lets callers list every
 * ISensorPlugin when they need it rather than when they are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Assess;
using DalteNo.DryIoc.Extensions;
using DalteNo.Wrappers;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.Reporting;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Configurations;
using LanlaTra.Exclusions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Sampling;
using LanlaTra.Model.Trace;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Deserialization;
using LanlaTra.Protect.Rules.MethodTampering;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Protect.Rules.Xss;
using LanlaTra.Protect.Rules.Xxe;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using DryIoc;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using LanlaTra.Sensors.Loggers.Utilities;

namespace LanlaTra.Registries
{
    /// <summary>
    /// Holds no state; all of its work happens in Register.
    /// </summary>
    public class SensorsRegistry : IContainerRegistry
    {
        /// <summary>
        /// Registrations that pass no Reuse argument get the default reuse of the container being
        /// configured, not a shared instance declared here.
        /// </summary>
        public void Register(IRegistrator container)
        {
            container.Register<IDateTime, DateTimeWrap>();
            container.Register<ILoggingExtensions, LoggingExtensions>();
            container.Register<IDelegateHelper, DelegateHelper>();
            container.Register<IExportsHelper, ExportsHelper>();

            container.Register<ISensorsConfigurationPublisher, SensorsConfigurationPublisher>();

            // EventControllerCommon is the first of two unkeyed ISensorPlugin registrations;
            // ProtectEventController is the second. DryIoc keeps both by default, so the
            // ResolveMany call at the end returns both plugins.
            container.Register<ISensorPlugin, EventControllerCommon>(Reuse.Singleton);
            // Registered by concrete type only, so it must be requested as SensorsInitializer, not
            // through an interface.
            container.Register<SensorsInitializer>(Reuse.Singleton);
            container.Register<IApplicationActivityTracker, ApplicationActivityTracker>(Reuse.Singleton);
            container.Register<IStackTraceCache, StackTraceCache>(Reuse.Singleton);
            container.Register<IStackTraceKeyCreator, StackTraceKeyCreator>(Reuse.Singleton);
            // Transient gives each resolve a new resolver. A singleton that takes one in its
            // constructor keeps that single instance for its whole life.
            container.Register<IStackFrameResolver, StackFrameResolver>(Reuse.Transient);
            container.Register<ISnapshotCreator, SnapshotCreator>();
            container.Register<IFindingCache, FindingHashTable>(Reuse.Singleton);
            container.Register<IVulnerabilityReporter, VulnerabilityReporter>(Reuse.Singleton);
            container.Register<IVulnerabilityExclusionManager, VulnerabilityExclusionManager>();
            container.Register<IAgentContext, AgentContext>(Reuse.Singleton); ;
            container.Register<IExclusionManager, ExclusionManager>(Reuse.Singleton);
            container.Register<IRequestSamplingCache, RequestSamplingCache>(Reuse.Singleton);
            container.Register<RouteDiscoveryManager>(Reuse.Singleton);
            container.Register<BackgroundFindingsManager>(Reuse.Singleton);
            // MessageQueue is its own singleton so the keyed MessageQueue background-job entry can
            // resolve this same instance instead of creating a second queue.
            container.Register<MessageQueue>(Reuse.Singleton);

            // Register the various background jobs that sensors register with the job dispatcher
            container.RegisterDelegate<ISensorBackgroundJob>(resolver => resolver.Resolve<MessageQueue>(),
                Reuse.Singleton, serviceKey: SensorBackgroundJobType.MessageQueue);
            // Every job below has a distinct SensorBackgroundJobType key. Keyed registrations of
            // ISensorBackgroundJob do not replace one another, and a job can be requested by its
            // key.
            container.Register<ISensorBackgroundJob, SendApplicationActivityJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendApplicationActivity);
            container.Register<ISensorBackgroundJob, SendObservedRoutesJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendObservedRoutes);
            container.Register<ISensorBackgroundJob, SendApplicationUpdateJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendApplicationUpdate);
            container.Register<ISensorBackgroundJob, GetLibrariesFromProfilerJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.GetLibrariesFromProfiler);
            container.Register<ISensorBackgroundJob, SendApplicationInventoryJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendApplicationInventory);
            // The cleanup job is taken from the singleton sampling cache, so it belongs to the
            // same cache instance the sensors use. Because the delegate is a singleton,
            // GetCleanupMapJob runs at most once per container.
            container.RegisterDelegate<ISensorBackgroundJob>(resolver => resolver.Resolve<IRequestSamplingCache>().GetCleanupMapJob(),
                Reuse.Singleton, serviceKey: SensorBackgroundJobType.CleanupSampling);
            container.Register<ISensorBackgroundJob, SendRemoteStatusJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendRemoteStatus);
            container.Register<ISensorBackgroundJob, ConfigUpdateCheckJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.ConfigUpdateCheck);
            container.Register<ISensorBackgroundJob, SendPotentialControlsJob>(Reuse.Singleton, 
                serviceKey: SensorBackgroundJobType.SendPossibleSecurityControls);
            container.Register<ISensorBackgroundJob, SendBackgroundFindingsJob>(Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendBackgroundFindingsJob);

            // Sensors init state instance, used by code throughout the sensors
            container.Register<SensorsInitState>(Reuse.Singleton);

            // Masking and protect logging services are singletons, so every sensor writes through
            // the same managers and loggers.
            container.Register<IDataMaskingManager, DataMaskingManager>(Reuse.Singleton);
            container.Register<IProtectLogsManager, ProtectLogsManager>(Reuse.Singleton);
            container.Register<ISecurityFileLogger, SecurityFileLogger>(Reuse.Singleton);
            container.Register<ISyslogLogger, SyslogLogger>(Reuse.Singleton);

            // Common code for building and recording request samples
            container.Register<IProtectSampleRecorder, ProtectSampleRecorder>();

            // Basic source of raw stack traces
            container.Register<IStackTraceProvider, StackTraceProvider>();

            // Rule evaluators
            container.Register<IProtectRuleModeEvaluator, ProtectRuleModeEvaluator>(Reuse.Singleton);
            // Evaluators are singletons, so every rule that depends on them sees the same
            // instance.
            container.Register<IProtectFeaturesEvaluator, ProtectFeaturesEvaluator>(Reuse.Singleton);

            // Register all rules - additional protect rule that are added to the build need
            // to be registered here
            // NOTE - because rules use constructor injection for IConfigurableProtectRule,
            // and we need explicit access as well, we have to register these
            // rules both plainly and also simply as IConfigurableProtectRule
            // separate registrations. Unfortunately, this is just how DryIoc
            // always works. Order of resolution matters - you have to register
            // the real type first, then register the interface using the plain
            // type's delegate, or the plain type registration itself overwrites
            container.Register<CmdInjectionInputTracingProtectRule>(Reuse.Singleton);
            // The delegate resolves the singleton concrete rule. A class that injects
            // CmdInjectionInputTracingProtectRule directly therefore gets the same object as the
            // one in the IConfigurableProtectRule set.
            container.RegisterDelegate<IConfigurableProtectRule>(resolver =>
                resolver.Resolve<CmdInjectionInputTracingProtectRule>());
            container.Register<CmdInjectionSemanticChainedCommandsProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver => 
                resolver.Resolve<CmdInjectionSemanticChainedCommandsProtectRule>());

            container.Register<CmdInjectionSemanticDangerousPathsProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver =>
                resolver.Resolve<CmdInjectionSemanticDangerousPathsProtectRule>());

            container.Register<CmdInjectionCommandBackdoorsProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver =>
                resolver.Resolve<CmdInjectionCommandBackdoorsProtectRule>());

            // Registered only as IConfigurableProtectRule, so this rule can be reached only
            // through that interface, not by its concrete type.
            container.Register<IConfigurableProtectRule, MethodTamperingProtectRule>(Reuse.Singleton);

            container.Register<PathTraversalInputTracingProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver =>
                resolver.Resolve<PathTraversalInputTracingProtectRule>());

            // Same two-step pattern: concrete singleton first, then an interface delegate that
            // returns that singleton.
            container.Register<PathTraversalSemanticFileSecurityBypassProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver =>
                resolver.Resolve<PathTraversalSemanticFileSecurityBypassProtectRule>());

            // Like method tampering, these two rules exist only behind the interface and have no
            // concrete-type registration of their own.
            container.Register<IConfigurableProtectRule, SqlInjectionInputTracingProtectRule>(Reuse.Singleton);
            container.Register<IConfigurableProtectRule, UnsafeFileUploadProtectRule>(Reuse.Singleton);
            // Deserialization uses the dual pattern, so its concrete type can be injected while it
            // also stays part of the rule set.
            container.Register<UntrustedDeserializationProtectRule>(Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(resolver => 
                resolver.Resolve<UntrustedDeserializationProtectRule>());
            // XXE and XSS input tracing are also interface-only singletons.
            container.Register<IConfigurableProtectRule, XXEProtectRule>(Reuse.Singleton);
            container.Register<IConfigurableProtectRule, XssInputTracingProtectRule>(Reuse.Singleton);

            // Registered after all rules, though DryIoc resolves dependencies when the collection
            // is first built, not when it is registered.
            container.Register<ProtectRuleCollection>(Reuse.Singleton);

            // Register the ProtectEventController
            container.Register<ISensorPlugin, ProtectEventController>(Reuse.Singleton);
            container.Register<IProtectHookBuilder, CommonProtectHookBuilder>(Reuse.Singleton);

            // Singleton, so every caller shares one protect manager.
            container.Register<IProtectManager, ProtectManager>(Reuse.Singleton);

            // Registers a factory instead of a list. Plugins are resolved each time the function
            // is invoked, not when the class receiving the Func is constructed, which lets that
            // class be built before the plugins are created.
            container.RegisterDelegate<Func<IList<ISensorPlugin>>>(containerContext => {
                // ToList builds a new list on every call, so changing one caller's list does not
                // affect another. The two plugins are singletons, so each list holds the same
                // instances.
                return () => containerContext.ResolveMany<ISensorPlugin>().ToList();
            });
        }
    }
}
