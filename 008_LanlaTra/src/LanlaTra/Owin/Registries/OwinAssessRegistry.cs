using Autofac;
using LanlaTra.Owin.Product.Assess;
using LanlaTra.Owin.Product.Assess.Dataflow.Source;
using LanlaTra.Product.Assess.ResponseAnalysis;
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
            builder.RegisterType<FrameworkSessionCookieDetector>().As<ISessionCookieDetector>();
        }
    }
}
