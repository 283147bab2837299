/*
 * Registers the sensor subsystem's services in a DryIoc container: caches, reporters, loggers,
 * background jobs, protect rules and sensor plugins. Register only records how each service is
 * built; nothing is created until something resolves it. Services marked Singleton are built once
 * per container, so every consumer that receives them shares that object and its state. Background
 * jobs are told apart by a SensorBackgroundJobType service key, and protect rules are gathered
 * under IConfigurableProtectRule so that they can be resolved as a set. Entries with no reuse
 * argument get whatever default reuse the container's rules set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Assess;
using DalteNo.Configuration;
using DalteNo.DryIoc.Extensions;
using DalteNo.Wrappers;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.Reporting;
using LanlaTra.BackgroundJobs;
using LanlaTra.Configurations;
using LanlaTra.Exclusions;
using LanlaTra.Client;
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
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Utilities;
using LanlaTra.Protect.Rules.Xxe;

namespace LanlaTra.Registries
{
    public class SensorsRegistry : IContainerRegistry
    {
        public void Register(DryIoc.IRegistrator container)
        {
            container.Register<IDateTime, DateTimeWrap>();
            container.Register<IDelegateHelper, DelegateHelper>();
            // This is a singleton because the CleanupSampling job is taken from this same cache
            // object, so the cleanup job works on the map that every other consumer of the cache
            // uses.
            container.Register<IRequestSamplingCache, RequestSamplingCache>(DryIoc.Reuse.Singleton);
            container.Register<ILoggingExtensions, LoggingExtensions>();
            container.Register<IExportsHelper, ExportsHelper>();
            // This is one of two unkeyed ISensorPlugin registrations; the other is
            // ProtectEventController. Both are meant to be gathered through the list factory at
            // the end of this method rather than resolved as a single service.
            container.Register<ISensorPlugin, EventControllerCommon>(DryIoc.Reuse.Singleton);
            container.Register<SensorsInitializer>(DryIoc.Reuse.Singleton);
            container.Register<IApplicationActivityTracker, ApplicationActivityTracker>(DryIoc.Reuse.Singleton);
            container.Register<IStackTraceCache, StackTraceCache>(DryIoc.Reuse.Singleton);
            container.Register<IStackTraceKeyCreator, StackTraceKeyCreator>(DryIoc.Reuse.Singleton);
            // Transient is stated explicitly, so each resolve builds a new resolver even if the
            // container's default reuse were changed.
            container.Register<IStackFrameResolver, StackFrameResolver>(DryIoc.Reuse.Transient);
            container.Register<ISnapshotCreator, SnapshotCreator>();
            container.Register<IFindingCache, FindingHashTable>(DryIoc.Reuse.Singleton);
            container.Register<IVulnerabilityReporter, VulnerabilityReporter>(DryIoc.Reuse.Singleton);
            container.Register<IVulnerabilityExclusionManager, VulnerabilityExclusionManager>();
            container.Register<IAgentContext, AgentContext>(DryIoc.Reuse.Singleton);
            container.Register<IExclusionManager, ExclusionManager>(DryIoc.Reuse.Singleton);
            container.Register<BackgroundFindingsManager>(DryIoc.Reuse.Singleton);

            // MessageQueue is registered under its own type and then exposed as a background job
            // through a delegate, so both registrations share one instance. A direct
            // ISensorBackgroundJob-to-MessageQueue registration would build a second, separate
            // queue.
            container.Register<MessageQueue>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<ISensorBackgroundJob>(x => x.Resolve<MessageQueue>(), DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.MessageQueue);

            // Each job is registered under ISensorBackgroundJob with its own enum key, so a
            // consumer can pick one job by key. A new job needs a key that no other registration
            // here uses, or it clashes with an existing one.
            container.Register<ISensorBackgroundJob, SendApplicationActivityJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendApplicationActivity);

            container.Register<ISensorBackgroundJob, SendObservedRoutesJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendObservedRoutes);

            container.Register<ISensorBackgroundJob, SendApplicationUpdateJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendApplicationUpdate);

            container.Register<ISensorBackgroundJob, GetLibrariesFromProfilerJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.GetLibrariesFromProfiler);

            container.Register<ISensorBackgroundJob, SendApplicationInventoryJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendApplicationInventory);

            // The container does not construct this job. It is whatever GetCleanupMapJob returns
            // from the singleton sampling cache, and Singleton reuse keeps that first returned
            // object.
            container.RegisterDelegate<ISensorBackgroundJob>(r => r.Resolve<IRequestSamplingCache>().GetCleanupMapJob(), DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.CleanupSampling);

            container.Register<ISensorBackgroundJob, SendRemoteStatusJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendRemoteStatus);

            container.Register<ISensorBackgroundJob, ConfigUpdateCheckJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.ConfigUpdateCheck);

            container.Register<ISensorBackgroundJob, SendPotentialControlsJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendPossibleSecurityControls);

            container.Register<ISensorBackgroundJob, SendBackgroundFindingsJob>(DryIoc.Reuse.Singleton,
                serviceKey: SensorBackgroundJobType.SendBackgroundFindingsJob);

            container.Register<SensorsInitState>(DryIoc.Reuse.Singleton);
            container.Register<IDataMaskingManager, DataMaskingManager>(DryIoc.Reuse.Singleton);
            container.Register<ISecurityFileLogger, SecurityFileLogger>(DryIoc.Reuse.Singleton);
            container.Register<IProtectLogsManager, ProtectLogsManager>(DryIoc.Reuse.Singleton);
            container.Register<ISyslogLogger, SyslogLogger>(DryIoc.Reuse.Singleton);
            // Neither line passes a reuse argument, so these two services follow the container's
            // default lifetime, unlike the singletons around them.
            container.Register<IProtectSampleRecorder, ProtectSampleRecorder>();
            container.Register<IStackTraceProvider, StackTraceProvider>();

            container.Register<IProtectRuleModeEvaluator, ProtectRuleModeEvaluator>(DryIoc.Reuse.Singleton);
            container.Register<IProtectFeaturesEvaluator, ProtectFeaturesEvaluator>(DryIoc.Reuse.Singleton);

            // A rule gets two registrations when it must be injectable by its concrete type and
            // also appear among the IConfigurableProtectRule set. The delegate has no reuse of its
            // own but resolves the singleton, so both routes give the same rule object.
            container.Register<CmdInjectionInputTracingProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<CmdInjectionInputTracingProtectRule>());

            container.Register<CmdInjectionSemanticChainedCommandsProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<CmdInjectionSemanticChainedCommandsProtectRule>());

            container.Register<CmdInjectionSemanticDangerousPathsProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<CmdInjectionSemanticDangerousPathsProtectRule>());

            container.Register<CmdInjectionCommandBackdoorsProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<CmdInjectionCommandBackdoorsProtectRule>());

            // Rules registered only under the interface cannot be resolved by their concrete type.
            // They are reachable only as part of the IConfigurableProtectRule set.
            container.Register<IConfigurableProtectRule, MethodTamperingProtectRule>(DryIoc.Reuse.Singleton);

            container.Register<PathTraversalInputTracingProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<PathTraversalInputTracingProtectRule>());

            container.Register<PathTraversalSemanticFileSecurityBypassProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<PathTraversalSemanticFileSecurityBypassProtectRule>());

            container.Register<IConfigurableProtectRule, SqlInjectionInputTracingProtectRule>(DryIoc.Reuse.Singleton);
            container.Register<IConfigurableProtectRule, UnsafeFileUploadProtectRule>(DryIoc.Reuse.Singleton);

            container.Register<UntrustedDeserializationProtectRule>(DryIoc.Reuse.Singleton);
            container.RegisterDelegate<IConfigurableProtectRule>(context => context.Resolve<UntrustedDeserializationProtectRule>());

            container.Register<IConfigurableProtectRule, XXEProtectRule>(DryIoc.Reuse.Singleton);
            container.Register<IConfigurableProtectRule, XssInputTracingProtectRule>(DryIoc.Reuse.Singleton);

            container.Register<ProtectRuleCollection>(DryIoc.Reuse.Singleton);
            // This is the second ISensorPlugin, alongside EventControllerCommon. Both are
            // singletons, so the plugin list always holds these same two objects.
            container.Register<ISensorPlugin, ProtectEventController>(DryIoc.Reuse.Singleton);
            container.Register<IProtectHookBuilder, CommonProtectHookBuilder>(DryIoc.Reuse.Singleton);
            container.Register<IProtectManager, ProtectManager>(DryIoc.Reuse.Singleton);
            container.Register<RouteDiscoveryManager>(DryIoc.Reuse.Singleton);

            // Each call to the factory runs ResolveMany again and copies the result into a new
            // list. Callers can therefore change their own list without affecting anyone else,
            // while the plugin objects inside it stay shared singletons.
            container.RegisterDelegate<Func<IList<ISensorPlugin>>>(
                r => () => r.ResolveMany<ISensorPlugin>().ToList());

            // No reuse argument is given, so this publisher follows the container's default
            // lifetime rather than being shared like most sensor services.
            container.Register<ISensorsConfigurationPublisher, SensorsConfigurationPublisher>();
        }
    }
}
