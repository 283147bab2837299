/*
 * Wires the .NET Core assess services into an Autofac container. Most services are single shared
 * instances. The task event controller, the stored-XSS dialects, the evaluator object filter and
 * the trace map key adapter get a fresh instance each time they are resolved. Cookie, header and
 * body rules are found by type discovery, and each one is wrapped in its exclusion-aware
 * decorator. The vulnerability reporter and the stored-XSS analyzer are wrapped the same way.
 */
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.Assess;
using LanlaTra.Assess.Findings;
using LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules;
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
	/// <summary>
	/// .NET Core specific assess registry
	/// </summary>
    public class SensorsAssessRegistry : Module
    {
        /// <summary>
        /// Load implementation
        /// </summary>
        /// <param name="builder">The builder.</param>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<EventIdProvider>().As<IEventIdProvider>().SingleInstance();
            // Because this is one registration with SingleInstance, the same object answers
            // requests for both ISensorPlugin and ICallbackDelegateProvider, so any state it holds
            // is shared by both roles.
            builder.RegisterType<EventControllerCommon>().As<ISensorPlugin>().As<ICallbackDelegateProvider>()
                .SingleInstance();
            // There is no lifetime call, so Autofac's default of one instance per dependency
            // applies. Resolving all ISensorPlugin services returns this controller alongside
            // EventControllerCommon.
            builder.RegisterType<TaskEventController>().As<ISensorPlugin>();
            // The route reporter fills and SendRouteObservationsJob empties this one cache.
            builder.RegisterType<ObservedRouteCache>().As<IObservedRouteCache>().SingleInstance();
            builder.RegisterType<ApplicationActivityTracker>().As<IApplicationActivityTracker>().SingleInstance();
            builder.RegisterType<AssemblyTracker>().As<IAssemblyTracker>().SingleInstance();
            builder.RegisterType<SnapshotCreator>().As<ISnapshotCreator>().SingleInstance();
            builder.RegisterType<StackTraceCache>().As<IStackTraceCache>().SingleInstance();
            builder.RegisterType<StackTraceKeyCreator>().As<IStackTraceKeyCreator>().SingleInstance();
            builder.RegisterType<StackFrameResolver>().As<IStackFrameResolver>().SingleInstance();
            builder.RegisterType<FindingHashTable>().As<IFindingCache>().SingleInstance();
            builder.RegisterType<ExclusionManager>().As<IExclusionManager>().SingleInstance();
            builder.RegisterType<BackgroundFindingsManager>().As<IBackgroundFindingsManager>().SingleInstance();
            builder.RegisterType<WrappedTimingConfig>().As<IWrappedTimingConfig>().SingleInstance();
            builder.RegisterType<ProfilerStepFactory>().As<IProfilerStepFactory>().SingleInstance();
            builder.RegisterType<VulnerabilityReporter>().As<IVulnerabilityReporter>().SingleInstance();
            // Anyone who asks for IVulnerabilityReporter receives WrappedVulnerabilityReporter,
            // with the single VulnerabilityReporter instance passed to it as the inner reporter.
            builder.RegisterDecorator<WrappedVulnerabilityReporter, IVulnerabilityReporter>();
            // The filter keeps the exclusion-aware type out of the discovered rules. Without it,
            // that type would be registered as a rule of its own as well as wrapping the others.
            builder.RegisterTypesOf<ISetCookieRule>(TypeDiscoveryContainer.ServiceImplementations, type => type != typeof(ExclusionsAwareSetCookieRule))
                .As<ISetCookieRule>();
            // Autofac applies the decorator to every ISetCookieRule registration, so each
            // discovered rule is resolved behind ExclusionsAwareSetCookieRule.
            builder.RegisterDecorator<ExclusionsAwareSetCookieRule, ISetCookieRule>();
            builder.RegisterTypesOf<IHeaderRule>(TypeDiscoveryContainer.ServiceImplementations, type => type != typeof(ExclusionsAwareHeaderRule))
                .As<IHeaderRule>();
            builder.RegisterDecorator<ExclusionsAwareHeaderRule, IHeaderRule>();
            // This uses the same pattern as the cookie and header rules. Here
            // ExclusionAwareBodyRule is left out of discovery and then wraps every body rule.
            builder.RegisterTypesOf<IBodyRule>(TypeDiscoveryContainer.ServiceImplementations, type => type != typeof(ExclusionAwareBodyRule))
                .As<IBodyRule>();
            builder.RegisterDecorator<ExclusionAwareBodyRule, IBodyRule>();
            // The stored-XSS analyzer itself comes from the fallback defaults. The caching
            // wrapper then sits in front of every analysis.
            builder.RegisterDecorator<CachingStoredXssSqlAnalyzer, IStoredXssSqlAnalyzer>();
            // No filter is given, so every discovered dialect is registered, and each is created
            // anew per dependency.
            builder.RegisterTypesOf<IStoredXssSqlDialect>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IStoredXssSqlDialect>();
            builder.RegisterType<StoredXssManager>().As<IStoredXssManager>().SingleInstance();
            // Without SingleInstance, each consumer gets its own filter instance, and the same
            // holds for the key adapter below.
            builder.RegisterType<DefaultEvaluatorObjectFilter>().As<IEvaluatorObjectFilter>();
            builder.RegisterType<DefaultTraceMapKeyAdapter>().As<IEvaluatorTraceMapKeyAdapter>();
        }
    }
}
