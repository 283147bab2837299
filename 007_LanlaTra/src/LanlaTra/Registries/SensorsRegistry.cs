/*
 * Autofac module that wires the sensors runtime: it chains three further registries, then maps
 * protect rules, loggers, policy, log-upkeep and instrumentation types to their interfaces, layers
 * decorators over a set of services, and adds types drawn from TypeDiscoveryContainer. Most
 * services are SingleInstance, so every consumer in the container shares one object, while
 * registrations without it get a fresh instance on each resolve. Decorator order matters: Autofac
 * applies decorators for one interface in registration order, so a later RegisterDecorator wraps
 * the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Telrario.AgentLib;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations.Utilities;
using DalteNo.Logs;
using DalteNo.Logs.Metadata;
using DalteNo.Logs.Metadata.Filters;
using DalteNo.Logs.Metadata.Parsers;
using DalteNo.Model;
using DalteNo.Processing;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Logs.Upkeep;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.Reporting.Mutators;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Resources;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.CmdInjection;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.Rules.MethodTampering;
using LanlaTra.Product.Protect.Rules.PathTraversal;
using LanlaTra.Product.Protect.Rules.SqlInjection;
using LanlaTra.Product.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Product.Protect.Rules.Xss;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Product.Shared.Reporting;
using LanlaTra.Startup;
using LanlaTra.Telemetry.Assess;
using LanlaTra.Utilities;

namespace LanlaTra.Registries;

public class SensorsRegistry : Module
{
    /// <summary>
    /// Autofac calls Load when the module is registered with a builder; it only records
    /// registrations and resolves nothing, so line order here affects only decorator nesting and
    /// which registration wins when a single instance of a shared interface is resolved.
    /// </summary>
    protected override void Load(ContainerBuilder builder)
    {
        // Chains the assess, telemetry (SensorsTelemetryRegistry) and IPC registries through the
        // AddRegistry extension ahead of this module's own registrations.
        builder
            .AddRegistry<SensorsAssessRegistry>()
            .AddRegistry<SensorsTelemetryRegistry>()
            .AddRegistry<IpcRegistry>();
        builder
            .RegisterType<SensorsInitializer>()
            .As<ISensorsInitializer>()
            .SingleInstance();
        builder
            .RegisterType<InstrumentationState>()
            .As<IInstrumentationState>()
            .SingleInstance();
        builder
            .RegisterType<PolicyProvider>()
            .As<IPolicyProvider>()
            .SingleInstance();
        // No SingleInstance, so Autofac's default per-dependency lifetime gives each consumer its
        // own LocalResourceLoader.
        builder
            .RegisterType<LocalResourceLoader>()
            .As<IResourceLoader>();
        builder
            .RegisterType<RequestSamplingCache>()
            .As<IRequestSamplingCache>()
            .SingleInstance();
        builder
            .RegisterType<PropAndFieldInfoCache>()
            .As<IPropAndFieldInfoCache>()
            .SingleInstance();
        builder
            .RegisterType<AppArchivedHandler>()
            .As<IAppArchivedHandler>()
            .SingleInstance();
        // Registered only as its concrete type, so consumers must depend on SensorsInitState
        // itself; one instance is shared across the container.
        builder
            .RegisterType<SensorsInitState>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<DataMaskingManager>()
            .As<IDataMaskingManager>()
            .SingleInstance();
        // The config path resolver and printer carry no lifetime and are built anew for every
        // dependency that asks for them.
        builder
            .RegisterType<EnvironmentConfigPathResolver>()
            .As<IEnvironmentConfigPathResolver>();
        builder
            .RegisterType<EnvironmentConfigPathPrinter>()
            .As<IEnvironmentConfigPathPrinter>();
        builder
            .RegisterType<SecurityFileLogger>()
            .As<ISecurityFileLogger>()
            .SingleInstance();
        builder
            .RegisterType<ProtectLogsManager>()
            .As<IProtectLogsManager>()
            .SingleInstance();
        builder
            .RegisterType<SyslogLogger>()
            .As<ISyslogLogger>()
            .SingleInstance();
        builder
            .RegisterType<ProtectRuleModeEvaluator>()
            .As<IProtectRuleModeEvaluator>()
            .SingleInstance();
        builder
            .RegisterType<ProtectFeaturesEvaluator>()
            .As<IProtectFeaturesEvaluator>()
            .SingleInstance();
        builder
            .RegisterType<XmlTextReaderImplReflector>()
            .As<IXmlTextReaderImplReflector>()
            .SingleInstance();
        builder
            .RegisterType<DtdEntityInfoReflector>()
            .As<IDtdEntityInfoReflector>()
            .SingleInstance();
        // Each protect rule is exposed both as IConfigurableProtectRule and as itself; with
        // SingleInstance the two share one object, so a rule fetched by its concrete type is the
        // same one seen in an IEnumerable of IConfigurableProtectRule. Resolving a single
        // IConfigurableProtectRule returns the last one registered, XssInputTracingProtectRule.
        builder
            .RegisterType<CmdInjectionInputTracingProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<CmdInjectionSemanticChainedCommandsProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<CmdInjectionSemanticDangerousPathsProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<CmdInjectionCommandBackdoorsProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<MethodTamperingProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<PathTraversalInputTracingProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<PathTraversalSemanticFileSecurityBypassProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<SqlInjectionInputTracingProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<UnsafeFileUploadProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<UntrustedDeserializationProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<XXEProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        builder
            .RegisterType<XssInputTracingProtectRule>()
            .As<IConfigurableProtectRule>()
            .AsSelf()
            .SingleInstance();
        // Registered as its own type and shared, so every consumer sees the same rule collection.
        builder
            .RegisterType<ProtectRuleCollection>()
            .AsSelf()
            .SingleInstance();
        // One ProtectEventController serves as both a sensor plugin and the callback delegate
        // provider, because SingleInstance shares the instance across both service types.
        builder
            .RegisterType<ProtectEventController>()
            .As<ISensorPlugin>()
            .As<IProtectCallbackDelegateProvider>()
            .SingleInstance();
        builder
            .RegisterType<CommonProtectHookBuilder>()
            .As<IProtectHookBuilder>()
            .SingleInstance();
        // Concrete-only and per-dependency: each resolve builds a new AgentLibModule.
        builder.RegisterType<AgentLibModule>().AsSelf();
        builder
            .RegisterType<ProtectAgentLibWrapper>()
            .As<IProtectAgentLib>()
            .SingleInstance();
        builder
            .RegisterType<ProtectAgentLibWrapperFactory>()
            .As<IProtectAgentLibWrapperFactory>()
            .SingleInstance();
        builder
            .RegisterType<ProtectManager>()
            .As<IProtectManager>()
            .SingleInstance();
        builder
            .RegisterType<AttackListenerFactory>()
            .As<IAttackListenerFactory>()
            .SingleInstance();
        // Each decorator wraps whatever is registered for its interface, so consumers of
        // IProtectManager receive a WrappedProtectManager around ProtectManager rather than
        // ProtectManager itself. Autofac applies decorators at resolve time, so they need not
        // follow the decorated registration.
        builder
            .RegisterDecorator<WrappedProtectManager, IProtectManager>();
        builder
            .RegisterDecorator<WrappedAttackListener, IAttackListener>();
        builder
            .RegisterDecorator<WrappedResponseAnalyzer, IResponseAnalyzer>();
        builder
            .RegisterDecorator<WrappedEventLimitTracker, IEventLimitTracker>();
        builder
            .RegisterDecorator<WrappedProtectSampleRecorder, IProtectSampleRecorder>();
        builder
            .RegisterDecorator<WrappedSensorsInitializer, ISensorsInitializer>();
        builder
            .RegisterDecorator<WrappedServerStartReporter, IServerStartReporter>();
        builder
            .RegisterDecorator<WrappedApplicationStartReporter, IApplicationStartReporter>();
        builder
            .RegisterDecorator<WrappedComponentInitializer, IComponentInitializer>();
        builder
            .RegisterDecorator<WrappedPolicyProvider, IPolicyProvider>();
        builder
            .RegisterDecorator<WrappedPolicyExporter, IPolicyExporter>();
        builder
            .RegisterDecorator<WrappedProcessingServerManager, IProcessingServerManager>();
        builder
            .RegisterDecorator<WrappedLoggingConfigurationBridge, ILoggingConfigurationBridge>();
        builder
            .RegisterType<StackTraceProvider>()
            .As<IStackTraceProvider>()
            .SingleInstance();
        builder
            .RegisterType<DiscoveredRouteRepository>()
            .As<IDiscoveredRouteRepository>()
            .SingleInstance();
        // Registers a factory instead of a fixed list: ctx is valid only during this callback, so
        // a separate IComponentContext is resolved and captured. Each call of the returned Func
        // resolves every ISensorPlugin at that moment and copies them into a new List; singleton
        // plugins such as ProtectEventController come back as the same objects on each call.
        builder.Register<Func<IList<ISensorPlugin>>>(ctx => { var context = ctx.Resolve<IComponentContext>(); return () => context.Resolve<IEnumerable<ISensorPlugin>>().ToList(); }).As<Func<IList<ISensorPlugin>>>();
        builder
            .RegisterType<SensorsConfigurationChangeTracker>()
            .As<ISensorsConfigurationChangeTracker>()
            .SingleInstance();
        // The log-upkeep matcher, metadata provider, filters and factories below have no lifetime
        // set and are created per dependency.
        builder
            .RegisterType<LogMetadataMatcher>()
            .As<IMetadataMatcher>();
        builder
            .RegisterType<FileLogMetadataProvider>()
            .As<ILogMetadataProvider>();
        builder
            .RegisterType<AgeLogMetadataFilter>()
            .As<IAgeLogMetadataFilter>();
        builder
            .RegisterType<TypeLogMetadataFilter>()
            .As<ITypeLogMetadataFilter>();
        builder
            .RegisterType<NativeRolloverLogGroupFilter>()
            .As<INativeRolloverLogGroupFilter>();
        builder
            .RegisterType<RunningProcessLogMetadataFilterFactory>()
            .As<IRunningProcessLogMetadataFilterFactory>();
        builder
            .RegisterType<AgeDeciderFactory>()
            .As<IAgeDeciderFactory>();
        builder
            .RegisterType<NativeRolloverDeciderFactory>()
            .As<INativeRolloverDeciderFactory>();
        builder
            .RegisterType<FileLogMetadataParserFactory>()
            .As<IFileLogMetadataParserFactory>();
        // Implementations of IVulnerabilityMutator, IProcessingServer and IBackgroundJob taken
        // from TypeDiscoveryContainer.ServiceImplementations are registered under their interface
        // with per-dependency lifetime; because several types can share one interface, consumers
        // would take them as an IEnumerable.
        builder.RegisterTypesOf<IVulnerabilityMutator>(TypeDiscoveryContainer.ServiceImplementations).As<IVulnerabilityMutator>();
        builder.RegisterTypesOf<IProcessingServer>(TypeDiscoveryContainer.ServiceImplementations).As<IProcessingServer>();
        builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations).As<IBackgroundJob>();

        builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);
        // Registered after WrappedProtectSampleRecorder, so Autofac nests this decorator
        // outermost: callers reach the test decorator first, which wraps
        // WrappedProtectSampleRecorder, which in turn wraps the recorder.
        builder
            .RegisterDecorator<TestUtilityProtectSampleRecorderDecorator, IProtectSampleRecorder>();
        // Shared single instance, resolvable only by its own type.
        builder
            .RegisterType<TestUtilityCallbackContainer>()
            .SingleInstance();
    }
}
