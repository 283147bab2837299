using System;
using System.Collections.Generic;
using System.IO;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using LanlaTra.AspNet.Registries;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Owin.Framework;
using LanlaTra.Owin.Product.Assess.Dataflow;
using LanlaTra.Owin.Product.Assess;
using LanlaTra.Owin.Product.Protect;
using LanlaTra.Owin.Registries;
using LanlaTra.Owin.RouteCoverage;
using LanlaTra.Registries;
using LanlaTra.RouteCoverage;
using Telrario.TeamServer.Registries;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.Owin
{
    /// <summary>
    /// The OWIN host and its middleware from the container TelrarioStartupEntryPoints has
    /// TelrarioHostBuilder build (its registries, the host, the startup context).
    /// </summary>
    public class OwinStartTests
    {
        [Fact]
        public void HostCreatesItsMiddlewareFromTheStartRegistries()
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterType<TelrarioOwinHost>().AsSelf().SingleInstance();
            builder.Register(_ => new StartupContext { ApplicationName = "OwinShop", ApplicationRootPath = Path.GetTempPath(), WebRootPath = Path.GetTempPath(), ServerExecutablePath = "mono", EnvironmentName = "production", VirtualRootPath = "/" });
            builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>().AddRegistry<SemanticSqlAnalysisRegistry>()
                .AddRegistry<MessageClientRegistry>().AddRegistry<TeamServerRegistry>().AddRegistry<OwinRegistry>().AddRegistry<OwinAssessRegistry>()
                .AddRegistry<OwinProtectRegistry>().AddRegistry<MediatorRegistry>().AddRegistry<TelemetryRegistry>();
            using (var container = builder.Build())
            {
                Assert.NotNull(container.Resolve<TelrarioOwinHost>().CreateMiddleware(null));
                // The steps TelrarioOwinMiddleware chains, as the OWIN registries give them.
                Assert.IsType<AssessAnalysisMiddleware>(container.Resolve<IAssessAnalysisMiddleware>());
                Assert.IsType<ProtectAnalysisMiddleware>(container.Resolve<IProtectAnalysisMiddleware>());
                Assert.IsType<OwinRequestAnalysisDecider>(container.Resolve<IOwinRequestAnalysisDecider>());
                // The OWIN dataflow actions (XXE triggers, task propagators) join the action map's creators.
                Assert.Contains(container.Resolve<IEnumerable<IDataflowActionCreator>>(), c => c is Clr4DataflowActionCreator);
                Assert.Contains(container.Resolve<IEnumerable<IRouteDiscoverer>>(), d => d is WebApiRouteDiscoverer);
                // One build context per middleware scope, all reported to the one global context.
                Assert.Single(container.Resolve<IGlobalApplicationBuildContext>().GetBuildContexts());
            }
        }
    }
}
