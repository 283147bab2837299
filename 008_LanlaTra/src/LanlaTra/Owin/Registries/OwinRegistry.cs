using Autofac;
using DalteNo.Autofac;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Autofac;
using LanlaTra.Diagnostics;
using LanlaTra.Owin.Diagnostics;
using LanlaTra.Owin.Framework;
using LanlaTraNetFramework.Logs;
using LanlaTraNetFramework.Utilities;
using CatPrinter = LanlaTra.Utilities.CatPrinter;
using ICatPrinter = LanlaTra.Utilities.ICatPrinter;

namespace LanlaTra.Owin.Registries
{
    /// <summary>
    /// The OWIN host's own services: the request pipeline steps of TelrarioOwinMiddleware and the
    /// application build contexts.
    /// </summary>
    public class OwinRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // OWIN requests continue across awaits on other threads, so thread data follows the
            // async flow.
            builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
            builder.RegisterType<GlobalApplicationBuildContext>().As<IGlobalApplicationBuildContext>().SingleInstance();
            // One build context per middleware scope (TelrarioOwinHost.CreateMiddleware).
            builder.RegisterType<ApplicationBuildContext>().As<IApplicationBuildContext>().InstancePerLifetimeScope();
            builder.RegisterType<OwinRequestAnalysisDecider>().As<IOwinRequestAnalysisDecider>().SingleInstance();
            builder.RegisterType<InterceptHeadersAnalysisMiddleware>().As<IInterceptHeadersAnalysisMiddleware>();
            builder.RegisterType<NetFrameworkInProcessVersionProvider>().As<INetFrameworkVersionProvider>();
            builder.RegisterType<ScopeFactory>().As<IScopeFactory>().SingleInstance();
            builder.RegisterType<CatPrinter>().As<ICatPrinter>();
            builder.RegisterType<AspNetHttpUtility>().As<LanlaTra.Utilities.IHttpUtility>();
            builder.RegisterType<EventLogger>().As<IEventLogger>();
            builder.RegisterType<ConfigurationManagerWrap>().As<IConfigurationManagerWrap>();
            builder.RegisterType<OwinHostingMode>().As<IHostingMode>().SingleInstance();
        }
    }
}
