/*
 * Registers the .NET Core implementations of shared interfaces with an Autofac container when the
 * module is loaded. These include build contexts, version providers, an HTTP utility, processing
 * servers found by type discovery and the hosting mode.
 */
using System.Reflection;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Diagnostics;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Utilities;
using JalveMex.Framework;
using JalveMex.Framework.AzureFunctions;
using JalveMex.Tray;
using JalveMex.Instrumentation;
using JalveMex.Product.Assess.Dataflow.Trigger.Xxe;
using JalveMex.Utilities;
using Module = Autofac.Module;

namespace JalveMex.Registries
{
    public class SensorsNetCoreRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<NetFrameworkInProcessVersionProvider>().As<INetFrameworkVersionProvider>();
            builder.RegisterType<AspNetCoreHttpUtility>().As<LanlaTra.Utilities.IHttpUtility>();
            // One global build context is shared by the whole container, while a separate
            // application build context is created for each lifetime scope.
            builder.RegisterType<GlobalApplicationBuildContext>().As<IGlobalApplicationBuildContext>().SingleInstance();

            builder.RegisterType<ApplicationBuildContext>().As<IApplicationBuildContext>().InstancePerLifetimeScope();

            // Registrations without a lifetime call use Autofac's default of a new instance for
            // each dependency.
            builder.RegisterType<NetCoreDataflowActionCreator>().As<IDataflowActionCreator>();
            builder.RegisterType<NetCoreProfilerFileVersionProvider>().As<IProfilerFileVersionProvider>();
            builder.RegisterType<XmlReaderSettingsResolverProviderCore>().As<IXmlReaderSettingsResolverProvider>();

            builder.RegisterTypesOf<IProcessingServer>(TypeDiscoveryContainer.ServiceImplementations).As<IProcessingServer>();

            // Default implementations found by type discovery are registered as fallbacks for
            // services that have no other registration.
            builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);

            builder.RegisterType<AspNetCoreHostingMode>().As<IHostingMode>().SingleInstance();
            // The Azure Functions event controller is resolved as a sensor plugin and shared as a
            // single instance.
            builder.RegisterType<AzureFunctionsEventController>().As<LanlaTra.Instrumentation.ISensorPlugin>().SingleInstance();
        }
    }
}
