/*
 * Autofac module for assess-mode sensor services. It registers the shared context, event handling,
 * activity tracking, stack-trace, findings, exclusion, timing and reporting services as
 * singletons. It wraps the reporter in a decorator. Each discovered response-analysis rule is
 * wrapped in an exclusion-aware decorator. It also wires the stored-XSS analyzer cache, dialects
 * and manager.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects;
using LanlaTra.Assess.Findings;
using LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules;
using LanlaTra.Assess.Reporting;
using LanlaTra.DiagnosticTimings;
using LanlaTra.Exclusions;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Registries
{
    public class SensorsAssessRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // With SingleInstance, the container creates one object and hands it to every
            // consumer, so any state these services keep, such as caches and tables, is shared
            // across all of them.
            builder.RegisterType<AssessContext>().As<IAssessContext>().SingleInstance();
            builder.RegisterType<EventControllerCommon>().As<ISensorPlugin>().SingleInstance();
            builder.RegisterType<ApplicationActivityTracker>().As<IApplicationActivityTracker>().SingleInstance();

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
            // After this line, resolving IVulnerabilityReporter yields a
            // WrappedVulnerabilityReporter, with the VulnerabilityReporter registered above
            // injected as the inner reporter.
            builder.RegisterDecorator<WrappedVulnerabilityReporter, IVulnerabilityReporter>();
            
            // Register Response Analyzer rules and their exclusion decorators
            builder.RegisterTypesOf<ISetCookieRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISetCookieRule>();
            // Autofac wraps each discovered cookie rule in its own decorator, so resolving all
            // ISetCookieRule services returns exclusion-aware wrappers rather than bare rules. The
            // header and body rule families below follow the same pattern.
            builder.RegisterDecorator<ExclusionsAwareSetCookieRule, ISetCookieRule>();

            builder.RegisterTypesOf<IHeaderRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IHeaderRule>();
            builder.RegisterDecorator<ExclusionsAwareHeaderRule, IHeaderRule>();

            builder.RegisterTypesOf<IBodyRule>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IBodyRule>();
            builder.RegisterDecorator<ExclusionAwareBodyRule, IBodyRule>();

            // Register Stored Xss
            builder.RegisterDecorator<CachingStoredXssSqlAnalyzer, IStoredXssSqlAnalyzer>();

            builder.RegisterTypesOf<IStoredXssSqlDialect>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IStoredXssSqlDialect>();

            builder.RegisterType<StoredXssManager>().As<IStoredXssManager>().SingleInstance();
        }
    }
}
