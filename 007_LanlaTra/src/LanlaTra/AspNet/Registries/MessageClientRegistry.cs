using Autofac;
using DalteNo.Utilities;
using LanlaTra.Startup.Platform;

namespace LanlaTra.AspNet.Registries
{
	/// <summary>
	/// This module is responsible for registering things in the Autofac container
	/// that is related to the sensors environment creation
	/// </summary>
	public class MessageClientRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			// The order of checks sets precedence: Azure wins over IIS-only, and the container
			// environment is the fallback.
			builder.Register<ISensorsEnvironment>(x => {
				var runtimeUtil = x.Resolve<IRuntimeUtil>();
				var factory = x.Resolve<SensorsEnvironmentFactory>();

				//detect azure app service
				if (runtimeUtil.AzureEnvironment)
				{
					return factory.CreateAzureEnvironment();
				}

				//detect iis only
				if (runtimeUtil.IisOnly)
				{
					return factory.CreateIisOnlyEnvironment();
				}

				//otherwise container environment
				return factory.CreateContainerEnvironment();
			})
			.As<ISensorsEnvironment>()
			.SingleInstance();
		}
	}
}
