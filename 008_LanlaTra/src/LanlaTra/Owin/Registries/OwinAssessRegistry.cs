using Autofac;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Owin.Instrumentation.DiagnosticTimings;
using LanlaTra.Owin.Product.Assess;
using LanlaTra.Owin.Product.Assess.Dataflow;
using LanlaTra.Owin.Product.Assess.Dataflow.Source;
using LanlaTra.Owin.RouteCoverage;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.RouteCoverage;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTraNetFramework.Product.Assess.ResponseAnalysis;

namespace LanlaTra.Owin.Registries
{
    /// <summary>
    /// Assess under OWIN: the assess step of TelrarioOwinMiddleware and the processor that marks
    /// the request's parts as sources.
    /// </summary>
    public class OwinAssessRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<AssessAnalysisMiddleware>().As<IAssessAnalysisMiddleware>();
            builder.RegisterType<SourceProcessor>().As<ISourceProcessor>().SingleInstance();
            builder.RegisterDecorator<WrappedSourceProcessor, ISourceProcessor>();
            builder.RegisterType<LanlaTraNetFramework.Product.Assess.Dataflow.NetFrameworkDataflowActionCreator>().As<IDataflowActionCreator>().SingleInstance();
            builder.RegisterType<Clr4DataflowActionCreator>().As<IDataflowActionCreator>();
            builder.RegisterType<XmlReaderSettingsResolverProviderFramework>().As<IXmlReaderSettingsResolverProvider>();
            builder.RegisterType<OwinRouteAnalyzer>().As<IOwinRouteAnalyzer>();
            // Subscribes to the application build contexts, so one instance sees every build.
            builder.RegisterType<WebApiRouteDiscoverer>().As<IRouteDiscoverer>().SingleInstance();
            builder.RegisterType<FrameworkSessionCookieDetector>().As<ISessionCookieDetector>();
            builder.RegisterType<DoNothingServerHeadersProvider>().As<IServerHeadersProvider>();
        }
    }
}
