/*
 * Registers ISensorsEnvironment as a singleton whose factory picks the Azure or the .NET Core
 * environment from IRuntimeUtil.AzureEnvironment, which is checked once, on first resolve.
 */
using Autofac;
using Autofac.Core;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;

namespace JalveMex.Registries
{
  public class MessageClientRegistry : Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.Register<ISensorsEnvironment>(context =>
      {
        var runtimeUtil = context.Resolve<IRuntimeUtil>();
        var sensorsEnvironmentFactory = context.Resolve<SensorsEnvironmentFactory>();

        if (runtimeUtil.AzureEnvironment)
        {
          return sensorsEnvironmentFactory.CreateAzureEnvironment();
        }

        // Any host not reported as Azure falls through to the .NET Core environment.
        return sensorsEnvironmentFactory.CreateNetCoreEnvironment();
      })
      .AsSelf()
      .SingleInstance();
    }
  }
}
