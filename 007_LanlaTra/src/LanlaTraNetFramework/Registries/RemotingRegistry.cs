/*
 * Autofac module that registers the remoting-side implementations of the HTTP client app domain,
 * the global service-point configurator and the HTTP handler factory.
 */
using Autofac;
using LanlaTraNetFramework.Remoting;
using LanlaTraNetFramework.Remoting.Overrides;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Factories;

namespace LanlaTraNetFramework.Registries
{
    /// <summary>
    /// Registry for remote configuration overrides
    /// </summary>
    internal class RemotingRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Only the app-domain client is a single instance; the other two are created anew for
            // each resolve under Autofac's default lifetime.
            builder.RegisterType<RemoteHttpClientAppDomain>().As<IRemoteHttpClientAppDomain>().SingleInstance();
            builder.RegisterType<RemoteServiceGlobalServicePointConfigurator>().As<IGlobalServicePointConfigurator>();
            builder.RegisterType<RemoteHttpHandlerFactory>().As<IHttpHandlerFactory>();
        }
    }
}
