/*
 * Gathers the agent's Autofac registrations for sensors, Protect rules, logging, log upkeep and
 * decorators into one module. It does this by pulling in three other registries and then
 * registering its own components. When the container is built, consumers resolve these services by
 * interface, and many of them share one instance because they are registered with SingleInstance.
 * Decorators registered here wrap the registrations of their service wherever those come from, so
 * callers of a decorated interface receive the wrapper. Entries without SingleInstance use
 * Autofac's default, which builds a new instance for each dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;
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
using IResourceLoader = DalteNo.Protect.Resources.IResourceLoader;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Logs.Metadata;
using LanlaTra.Logs.Metadata.Filters;
using LanlaTra.Logs.Upkeep;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.Reporting.Mutators;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Resources;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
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
using LanlaTra.Telemetry;
using LanlaTra.Telemetry.Assess;
using LanlaTra.Utilities;

namespace LanlaTra.Registries
{
    /// <summary>
    /// Autofac module whose Load runs once while the container is being built, and does not run per
    /// resolve.
    /// </summary>
    public class SensorsRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Adds the Assess, telemetry and IPC registries to the same builder, so their services
            // share this container with the ones below.
            builder.AddRegistry<SensorsAssessRegistry>()
                .AddRegistry<SensorsTelemetryRegistry>()
                .AddRegistry<IpcRegistry>();

            builder.RegisterType<SensorsInitializer>()
                .As<ISensorsInitializer>()
                .SingleInstance();
            builder.RegisterType<InstrumentationState>()
                .As<IInstrumentationState>()
                .SingleInstance();
            builder.RegisterType<PolicyProvider>()
                .As<IPolicyProvider>()
                .SingleInstance();
            // Has no SingleInstance, so each consumer gets its own LocalResourceLoader.
            builder.RegisterType<LocalResourceLoader>().As<IResourceLoader>();
            builder.RegisterType<RequestSamplingCache>()
                .As<IRequestSamplingCache>()
                .SingleInstance();
            builder.RegisterType<PropAndFieldInfoCache>()
                .As<IPropAndFieldInfoCache>()
                .SingleInstance();
            builder.RegisterType<AppArchivedHandler>().As<IAppArchivedHandler>().SingleInstance();
            // Registered only as its concrete type, so a dependency on SensorsInitState must name
            // the class and not an interface.
            builder.RegisterType<SensorsInitState>().AsSelf().SingleInstance();
            builder.RegisterType<DataMaskingManager>()
                .As<IDataMaskingManager>()
                .SingleInstance();
            builder.RegisterType<EnvironmentConfigPathResolver>().As<IEnvironmentConfigPathResolver>();
            builder.RegisterType<EnvironmentConfigPathPrinter>().As<IEnvironmentConfigPathPrinter>();
            builder.RegisterType<SecurityFileLogger>()
                .As<ISecurityFileLogger>()
                .SingleInstance();
            builder.RegisterType<ProtectLogsManager>()
                .As<IProtectLogsManager>()
                .SingleInstance();
            builder.RegisterType<SyslogLogger>()
                .As<ISyslogLogger>()
                .SingleInstance();
            builder.RegisterType<ProtectRuleModeEvaluator>()
                .As<IProtectRuleModeEvaluator>()
                .SingleInstance();
            builder.RegisterType<ProtectFeaturesEvaluator>()
                .As<IProtectFeaturesEvaluator>()
                .SingleInstance();
            builder.RegisterType<XmlTextReaderImplReflector>()
                .As<IXmlTextReaderImplReflector>()
                .SingleInstance();
            builder.RegisterType<DtdEntityInfoReflector>()
                .As<IDtdEntityInfoReflector>()
                .SingleInstance();
            // Each rule is exposed both as IConfigurableProtectRule and as its own class from one
            // SingleInstance registration. A constructor taking
            // IEnumerable<IConfigurableProtectRule> therefore gets all twelve rules listed here,
            // and one that takes a rule's class gets that same instance. Removing AsSelf would
            // break direct injection by class. Removing the interface would drop the rule from the
            // enumerated set.
            builder.RegisterType<CmdInjectionInputTracingProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<CmdInjectionSemanticChainedCommandsProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<CmdInjectionSemanticDangerousPathsProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<CmdInjectionCommandBackdoorsProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<MethodTamperingProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<PathTraversalInputTracingProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<PathTraversalSemanticFileSecurityBypassProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<SqlInjectionInputTracingProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<UnsafeFileUploadProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<UntrustedDeserializationProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<XXEProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<XssInputTracingProtectRule>()
                .As<IConfigurableProtectRule>()
                .AsSelf()
                .SingleInstance();
            builder.RegisterType<ProtectRuleCollection>()
                .AsSelf()
                .SingleInstance();
            // One shared controller serves both ISensorPlugin and
            // IProtectCallbackDelegateProvider, so the plugin list and the callback provider refer
            // to the same object.
            builder.RegisterType<ProtectEventController>()
                .As<ISensorPlugin>()
                .As<IProtectCallbackDelegateProvider>()
                .SingleInstance();
            builder.RegisterType<CommonProtectHookBuilder>()
                .As<IProtectHookBuilder>()
                .SingleInstance();

            builder.RegisterType<AgentLibModule>().AsSelf();

            // ProtectAgentLibWrapper is a singleton, and its factory is registered beside it as a
            // separate singleton service.
            builder.RegisterType<ProtectAgentLibWrapper>()
                .As<IProtectAgentLib>()
                .SingleInstance();
            builder.RegisterType<ProtectAgentLibWrapperFactory>()
                .As<IProtectAgentLibWrapperFactory>()
                .SingleInstance();
            builder.RegisterType<ProtectManager>()
                .As<IProtectManager>()
                .SingleInstance();
            builder.RegisterType<AttackListenerFactory>()
                .As<IAttackListenerFactory>()
                .SingleInstance();
            // Autofac decorators take on the lifetime of the component they wrap. The
            // WrappedProtectManager around the ProtectManager singleton is therefore shared as
            // well, and resolving IProtectManager returns the wrapper rather than ProtectManager.
            // Each line in this group applies to every registration of its service in the
            // container, including registrations made by other modules.
            builder.RegisterDecorator<WrappedProtectManager, IProtectManager>();
            builder.RegisterDecorator<WrappedAttackListener, IAttackListener>();
            builder.RegisterDecorator<WrappedResponseAnalyzer, IResponseAnalyzer>();
            builder.RegisterDecorator<WrappedEventLimitTracker, IEventLimitTracker>();
            builder.RegisterDecorator<WrappedProtectSampleRecorder, IProtectSampleRecorder>();
            builder.RegisterDecorator<WrappedSensorsInitializer, ISensorsInitializer>();
            builder.RegisterDecorator<WrappedServerStartReporter, IServerStartReporter>();
            builder.RegisterDecorator<WrappedApplicationStartReporter, IApplicationStartReporter>();
            builder.RegisterDecorator<WrappedComponentInitializer, IComponentInitializer>();
            builder.RegisterDecorator<WrappedPolicyProvider, IPolicyProvider>();
            builder.RegisterDecorator<WrappedPolicyExporter, IPolicyExporter>();
            builder.RegisterDecorator<WrappedProcessingServerManager, IProcessingServerManager>();
            builder.RegisterDecorator<WrappedLoggingConfigurationBridge, ILoggingConfigurationBridge>();
            builder.RegisterType<StackTraceProvider>()
                .As<IStackTraceProvider>()
                .SingleInstance();
            builder.RegisterType<DiscoveredRouteRepository>()
                .As<IDiscoveredRouteRepository>()
                .SingleInstance();
            // Registers a delegate instead of a list, so the plugins are resolved each time the
            // delegate is called and not when its consumer is built. The lambda's r is only valid
            // during that activation, so it resolves IComponentContext first and captures that
            // instead. Each call builds a fresh List from IEnumerable<ISensorPlugin>, so callers
            // can change their copy without touching other callers.
            builder.Register<Func<IList<ISensorPlugin>>>(r => { var context = r.Resolve<IComponentContext>(); return () => context.Resolve<IEnumerable<ISensorPlugin>>().ToList(); })
                .As<Func<IList<ISensorPlugin>>>();

            // No tray service by default; a host with one registers its client after this.
            builder.RegisterType<LanlaTra.Tray.NoOpTrayMessageClient>().As<LanlaTra.Tray.ITrayMessageClient>();
            // Single shared tracker, so every consumer sees the same record of configuration
            // changes.
            builder.RegisterType<SensorsConfigurationChangeTracker>()
                .As<ISensorsConfigurationChangeTracker>()
                .SingleInstance();
            // The log metadata matcher, provider, filters, deciders and parser factories have no
            // SingleInstance, so a new object is built for each dependency.
            builder.RegisterType<LogMetadataMatcher>()
                .As<IMetadataMatcher>();
            builder.RegisterType<FileLogMetadataProvider>()
                .As<ILogMetadataProvider>();
            builder.RegisterType<AgeLogMetadataFilter>()
                .As<IAgeLogMetadataFilter>();
            builder.RegisterType<TypeLogMetadataFilter>()
                .As<ITypeLogMetadataFilter>();
            builder.RegisterType<NativeRolloverLogGroupFilter>()
                .As<INativeRolloverLogGroupFilter>();
            builder.RegisterType<RunningProcessLogMetadataFilterFactory>()
                .As<IRunningProcessLogMetadataFilterFactory>();
            builder.RegisterType<AgeDeciderFactory>()
                .As<IAgeDeciderFactory>();
            builder.RegisterType<NativeRolloverDeciderFactory>()
                .As<INativeRolloverDeciderFactory>();
            builder.RegisterType<FileLogMetadataParserFactory>()
                .As<IFileLogMetadataParserFactory>();
            // The mutator types come from TypeDiscoveryContainer.ServiceImplementations rather
            // than being named here. Each one found is registered as IVulnerabilityMutator without
            // SingleInstance.
            builder.RegisterTypesOf<IVulnerabilityMutator>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IVulnerabilityMutator>();
            // Processing servers and background jobs are found the same way, and the set of types
            // in ServiceImplementations decides what consumers enumerating these interfaces
            // receive.
            builder.RegisterTypesOf<IProcessingServer>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IProcessingServer>();
            builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IBackgroundJob>();
            builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);
            // Autofac applies decorators in the order they are registered. This one is registered
            // after WrappedProtectSampleRecorder, so it wraps that wrapper and is the outermost
            // object handed out for IProtectSampleRecorder.
            builder.RegisterDecorator<TestUtilityProtectSampleRecorderDecorator, IProtectSampleRecorder>();
            // With no As clause Autofac exposes the class itself, so consumers depend on
            // TestUtilityCallbackContainer directly and share one instance.
            builder.RegisterType<TestUtilityCallbackContainer>()
                .SingleInstance();
        }
    }
}
