/*
 * Sets up the dependency container for the CLR 4 response module, whose constructor passes
 * ClrType.Clr4 to the base module. Configure registers a factory that builds a StartupContext from
 * runtime, environment and HTTP runtime services. It then adds the shared registries in a fixed
 * chain.
 */
namespace EvraRel
{
    using DalteNo;
    using DalteNo.Configurations;
    using DalteNo.DryIoc.Extensions;
    using DalteNo.Registries;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using Telrario.LocalClient.Registries;
    using LanlaTra.Registries;
    using LanlaTra.Sensors.Utilities;
    using EvraRel.Registries;
    using LanlaTraNetFramework.Abstractions;
    using LanlaTraNetFramework.Registries;
    using LanlaTraNetFramework.Sensors.Utilities;
    using LanlaTraNetFramework.WebModule;
    using Telrario.TeamServer4.Registries;
    using DryIoc;

    public class TelrarioResponseModule4 : BaseTelrarioResponseModule
    {
        public TelrarioResponseModule4() : base(ClrType.Clr4)
        {
        }

        protected override void Configure(IContainer container)
        {
            // The delegate resolves from the captured container rather than its parameter c, and
            // runs at resolution time, so those three services only need to be registered by the
            // time StartupContext is requested.
            container.RegisterDelegate(c =>
            {
                var azureEnvironment = container.Resolve<IRuntimeUtil>().AzureEnvironment;
                var environment = container.Resolve<IEnvironment>();
                var httpRuntime = container.Resolve<IHttpRuntime>();
                return new StartupContext
                {
                    ApplicationName = azureEnvironment
                                      ? environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")
                                      : SiteNameUtil.GetSiteName(),
                    ServerExecutablePath = CmdUtil.ServerPath,
                    ApplicationRootPath = httpRuntime.AppDomainAppPath,
                    WebRootPath = httpRuntime.AppDomainAppPath,
                    VirtualRootPath = httpRuntime.AppDomainAppVirtualPath,
                };
            });

            // Each AddRegistry call returns an object that accepts the next, so all twelve
            // registries are added in the order listed.
            container.AddRegistry<CommonRegistry>()
                     .AddRegistry<ConfigurationRegistry>()
                     .AddRegistry<SensorsRegistry>()
                     .AddRegistry<SqlSemanticAnalysisRegistry>()
                     .AddRegistry<MessageClientRegistry>()
                     .AddRegistry<SensorsLocalClientRegistry>()
                     .AddRegistry<SensorsTeamServerRegistry>()
                     .AddRegistry<SensorsNetFrameworkRegistry>()
                     .AddRegistry<Sensors4Registry>()
                     .AddRegistry<MediatorRegistry>()
                     .AddRegistry<ProcessingRegistry>()
                     .AddRegistry<CommonJobsRegistry>();
        }
    }
}
