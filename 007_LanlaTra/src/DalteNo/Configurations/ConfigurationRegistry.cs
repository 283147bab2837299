/*
 * Registers the configuration system with Autofac. Translators, value providers, value sources,
 * converters and overriders are taken from the types in
 * TypeDiscoveryContainer.ServiceImplementations. The config file finder and the configuration are
 * registered explicitly.
 */
using Autofac;
using Autofac.Features.Scanning;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.Translators;

namespace DalteNo.Configurations
{
    /// <summary>
    /// This class provides Autofac registrations for configuration system classes.
    /// </summary>
    public class ConfigurationRegistry : Module
    {
        /// <summary>
        /// This method returns a builder object using the Autofac module registration process.
        /// </summary>
        /// <param name="builder"></param>
        protected override void Load(ContainerBuilder builder)
        {
            // Each discovered implementation is registered under the interface, so a consumer can
            // resolve all of them together as IEnumerable<ITranslator>. With no lifetime call,
            // Autofac creates a new instance per resolve.
            builder.RegisterTypesOf<ITranslator>(TypeDiscoveryContainer.ServiceImplementations).As<ITranslator>();
            builder.RegisterTypesOf<IValueProvider>(TypeDiscoveryContainer.ServiceImplementations).As<IValueProvider>();
            // Value sources are single instances, resolvable both by their own type and by every
            // interface they implement, so all consumers share one object per source.
            builder.RegisterTypesOf<IValueSource>(TypeDiscoveryContainer.ServiceImplementations).AsImplementedInterfaces().AsSelf().SingleInstance();
            builder.RegisterTypesOf<IValueConverter>(TypeDiscoveryContainer.ServiceImplementations).As<IValueConverter>();
            builder.RegisterTypesOf<IValueOverrider>(TypeDiscoveryContainer.ServiceImplementations).As<IValueOverrider>();
            builder.RegisterType<ConfigFileFinder>().AsSelf().SingleInstance();
            // IConfiguration is a single instance, so every component resolves the same
            // configuration object.
            builder.RegisterType<Configuration>().As<IConfiguration>().SingleInstance();
        }
    }
}
