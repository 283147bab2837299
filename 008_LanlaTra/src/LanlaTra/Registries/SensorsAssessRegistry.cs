/*
 * Registers Assess sensor services with an Autofac container. Most services are singletons, so one
 * object is shared by every consumer in the container. Cookie, header and body rules and stored
 * XSS SQL dialects are registered from the types that type discovery finds. Decorators wrap the
 * reporter, each response rule and the stored XSS analyzer, so consumers receive the wrapper with
 * the registered implementation inside.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.SCA;
using LanlaTra.Product.Shared.Exclusions;

namespace LanlaTra.Registries
{
    public class SensorsAssessRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<EventIdProvider>().As<IEventIdProvider>().SingleInstance();

            // One shared instance serves both ISensorPlugin and ICallbackDelegateProvider, so any
            // state it holds is common to both roles.
            builder.RegisterType<EventControllerCommon>()
                .As<ISensorPlugin>()
                .As<ICallbackDelegateProvider>()
                .SingleInstance();

            // No lifetime is set, so Autofac's default applies: each resolution builds a new
            // TaskEventController, listed next to the shared EventControllerCommon when all
            // ISensorPlugin services are resolved.
            builder.RegisterType<TaskEventController>().As<ISensorPlugin>();

            builder.RegisterType<ObservedRouteCache>().As<IObservedRouteCache>().SingleInstance();

            builder.RegisterType<ApplicationActivityTracker>().As<IApplicationActivityTracker>().SingleInstance();

            builder.RegisterType<AssemblyTracker>().As<IAssemblyTracker>().SingleInstance();
            builder.RegisterType<SnapshotCreator>().As<ISnapshotCreator>().SingleInstance();

            builder.RegisterType<StackTraceCache>().As<IStackTraceCache>().SingleInstance();
            builder.RegisterType<StackTraceKeyCreator>().As<IStackTraceKeyCreator>().SingleInstance();
            builder.RegisterType<StackFrameResolver>().As<IStackFrameResolver>().SingleInstance();

            // FindingHashTable is the single IFindingCache for the whole container.
            builder.RegisterType<FindingHashTable>().As<IFindingCache>().SingleInstance();

            builder.RegisterType<ExclusionManager>().As<IExclusionManager>().SingleInstance();
            builder.RegisterType<BackgroundFindingsManager>().As<IBackgroundFindingsManager>()
                .SingleInstance();

            builder.RegisterType<WrappedTimingConfig>().As<IWrappedTimingConfig>().SingleInstance();
            builder.RegisterType<ProfilerStepFactory>().As<IProfilerStepFactory>().SingleInstance();

            builder.RegisterType<VulnerabilityReporter>().As<IVulnerabilityReporter>().SingleInstance();
            // Consumers asking for IVulnerabilityReporter receive WrappedVulnerabilityReporter,
            // which holds the singleton VulnerabilityReporter.
            builder.RegisterDecorator<WrappedVulnerabilityReporter, IVulnerabilityReporter>();

            // Several rule types can match, so consumers resolve them as a collection rather than
            // a single rule.
            builder
                .RegisterTypesOf<ISetCookieRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISetCookieRule>();

            // Each cookie rule is wrapped on its own, so exclusions apply per rule; header and
            // body rules below follow the same pattern.
            builder.RegisterDecorator<ExclusionsAwareSetCookieRule, ISetCookieRule>();

            builder
                .RegisterTypesOf<IHeaderRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IHeaderRule>();

            builder.RegisterDecorator<ExclusionsAwareHeaderRule, IHeaderRule>();

            builder
                .RegisterTypesOf<IBodyRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IBodyRule>();

            builder.RegisterDecorator<ExclusionAwareBodyRule, IBodyRule>();

            // Wraps whichever IStoredXssSqlAnalyzer the container resolves with
            // CachingStoredXssSqlAnalyzer.
            builder.RegisterDecorator<CachingStoredXssSqlAnalyzer, IStoredXssSqlAnalyzer>();
            builder.RegisterTypesOf<IStoredXssSqlDialect>
                    (TypeDiscoveryContainer.ServiceImplementations)
                .As<IStoredXssSqlDialect>();

            builder.RegisterType<StoredXssManager>().As<IStoredXssManager>().SingleInstance();
            // Like the trace map key adapter below, this has no lifetime set and is created anew
            // for each resolution.
            builder.RegisterType<DefaultEvaluatorObjectFilter>().As<IEvaluatorObjectFilter>();

            builder.RegisterType<DefaultTraceMapKeyAdapter>().As<IEvaluatorTraceMapKeyAdapter>();
        }
    }
}
