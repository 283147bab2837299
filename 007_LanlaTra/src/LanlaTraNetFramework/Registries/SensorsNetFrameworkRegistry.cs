/*
 * Autofac module that wires the .NET Framework implementations of sensor services. These are
 * configuration value providers, the protect hook builder, trace lookup and creator factories,
 * deserialization validators, Web API route publishing, background jobs and injection evaluators.
 * It adds the remoting registry first.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Processing;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Protect;
using LanlaTraNetFramework.Configurations;
using LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTraNetFramework.Product.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Product.Protect;

namespace LanlaTraNetFramework.Registries
{
    public class SensorsNetFrameworkRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Adds the remoting module's registrations to this same builder.
            builder.AddRegistry<RemotingRegistry>();

            // Adds one more IValueProvider, while its value source is registered under its own
            // type and shared as a single instance.
            builder.RegisterType<SystemConfigurationValueProvider>().As<IValueProvider>();
            builder.RegisterType<SystemConfigurationValueSource>().SingleInstance();

            // Single instance, so every consumer shares one hook builder and the dependencies it
            // holds.
            builder.RegisterType<NetFrameworkProtectHookBuilder>().As<IProtectHookBuilder>().SingleInstance();

            builder.RegisterType<NetFrameworkTraceLookupFactory>().As<ITraceLookupFactory>();
            builder.RegisterType<NetFrameworkTraceCreatorFactory>().As<ITraceCreatorFactory>();

            // Three implementations share one service. Resolving a collection yields all three,
            // while resolving a single instance gets the last one registered, the
            // JavaScriptSerializer validator, under Autofac's default.
            builder.RegisterType<JsonNetSerializerValidator>().As<IUntrustedDeserializationValidator>();
            builder.RegisterType<DataContractSerializerValidator>().As<IUntrustedDeserializationValidator>();
            builder.RegisterType<JavaScriptSerializerValidator>().As<IUntrustedDeserializationValidator>();

            // Single instance, so the route discovery job reads IsReady and HttpConfiguration from
            // the same publisher that every other consumer in the container uses.
            builder.RegisterType<WebApiConfigurationPublisher>().As<IWebApiConfigurationPublisher>().SingleInstance();
            builder.RegisterType<XmlReaderSettingsResolverProviderFramework>().As<IXmlReaderSettingsResolverProvider>();
            builder.RegisterType<FrameworkSessionCookieDetector>().As<ISessionCookieDetector>();

            // Background jobs.
            builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations, null).As<IBackgroundJob>();

            builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);

            builder.RegisterType<NetFrameworkLogInjectionEvaluatorFactory>().As<ILogInjectionEvaluatorFactory>();
            builder.RegisterType<NetFrameworkCmdInjectionTriggerActionFactory>().As<ICmdInjectionTriggerActionFactory>();
        }
    }
}
