using System.Collections.Concurrent;
using System.Web;

using Telrario.TeamServer4.Registries;
using LanlaTra.AspNet.Registries;
using LanlaTra.Registries;
using LanlaTraNetFramework.Abstractions;
using LanlaTraNetFramework.Registries;
using LanlaTraNetFramework.Sensors.Utilities;
using LanlaTra.Sensors.Utilities;
using DryIoc;

using DalteNo;
using DalteNo.Configurations;
using DalteNo.DryIoc.Extensions;
using DalteNo.Registries;
using Telrario.LocalClient.Registries;
using LanlaTraNetFramework.WebModule;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using IContainer = DryIoc.IContainer;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Response module for the CLR 4 runtime; the base class is told which CLR it is hosting.
    /// </summary>
    public class TelrarioResponseModule4 : BaseTelrarioResponseModule
    {
        public TelrarioResponseModule4()
            : base(ClrType.Clr4)
        { }
        protected override void Configure(IContainer container)
        {
            // The start-up context is built lazily, on first resolve, so the runtime, environment
            // and HTTP runtime services it pulls from the container must already be registered by
            // then.
            container.RegisterDelegate(r =>
            {
                var azureEnvironment = container.Resolve<IRuntimeUtil>().AzureEnvironment;
                var environment = container.Resolve<IEnvironment>();
                var httpRuntime = container.Resolve<IHttpRuntime>();
                return new StartupContext()
                {
                    ApplicationName = azureEnvironment ? environment.GetEnvironmentVariable("WEBSITE_SITE_NAME") : SiteNameUtil.GetSiteName(),
                    ServerExecutablePath = CmdUtil.ServerPath,
                    ApplicationRootPath = httpRuntime.AppDomainAppPath,
                    WebRootPath = httpRuntime.AppDomainAppPath,
                    VirtualRootPath = httpRuntime.AppDomainAppVirtualPath
                };
            });

            // Registries are added in this order; later ones may build on or override
            // registrations from earlier ones, so keep the sequence when adding more.
            container.AddRegistry<CommonRegistry>();
            container.AddRegistry<WrapperRegistry>();
            container.AddRegistry<ConfigurationRegistry>();
            container.AddRegistry<SensorsRegistry>();
            container.AddRegistry<SqlSemanticAnalysisRegistry>();
            container.AddRegistry<MessageClientRegistry>();
            container.AddRegistry<SensorsLocalClientRegistry>();
            container.AddRegistry<TeamServerRegistry>();
            container.AddRegistry<SensorsNetFrameworkRegistry>();
            container.AddRegistry<SensorsAspNetRegistry>();
            container.AddRegistry<MediatorRegistry>();
            container.AddRegistry<ProcessingRegistry>();
            container.AddRegistry<CommonJobsRegistry>();
        }
    }
}
