/*
 * Autofac module that wires up the configuration services: translators, value providers, value
 * sources, converters and overriders drawn from the discovered service implementations, plus the
 * config file finder and the configuration itself.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations
{
    public class ConfigurationRegistry : Module
    {
        protected override void Load(
            ContainerBuilder builder)
        {
            builder.RegisterTypesOf<ITranslator>(TypeDiscoveryContainer.ServiceImplementations).As<ITranslator>();
            builder.RegisterTypesOf<IValueProvider>(TypeDiscoveryContainer.ServiceImplementations).As<IValueProvider>();
            // Value sources alone among the discovered groups are single instances, resolvable
            // both by their own type and by every interface they implement.
            builder.RegisterTypesOf<IValueSource>(TypeDiscoveryContainer.ServiceImplementations)
                .AsImplementedInterfaces()
                .AsSelf()
                .SingleInstance();
            builder.RegisterTypesOf<IValueConverter>(TypeDiscoveryContainer.ServiceImplementations).As<IValueConverter>();
            builder.RegisterTypesOf<IValueOverrider>(TypeDiscoveryContainer.ServiceImplementations).As<IValueOverrider>();
            builder.RegisterType<Internals.Helpers.ConfigFileFinder>().AsSelf().As<Internals.Helpers.IConfigFileFinder>().SingleInstance();
            // One shared configuration per container, so every consumer of the configuration
            // interface sees the same object.
            builder.RegisterType<Configuration>().As<IConfiguration>().SingleInstance();
        }
    }
}
