/*
 * Wires the configuration subsystem into a DryIoc container. Translators, value providers, value
 * converters and value overriders are each registered several times under one interface, so a
 * consumer can take all implementations of that interface together. Value sources are registered
 * once each as shared singletons under every type they expose. Single-implementation helpers, the
 * ConfigurationOverrides flag holder, the IConfiguration entry point and the change tracker
 * complete the set, and the last two are singletons.
 */
using DalteNo.Configurations.Internals;
using DalteNo.DryIoc.Extensions;
using DryIoc;

using Registrator = DryIoc.Registrator;


namespace DalteNo.Configurations
{
    /// <summary>
    /// Register classes for dependency injection
    /// </summary>
    public class ConfigurationRegistry : IContainerRegistry
    {
        /// <summary>
        /// Only records registrations, so no implementation is constructed here. The file
        /// provider's condition below is checked later, when providers are resolved, which is why
        /// it can rely on ConfigurationOverrides registered further down.
        /// </summary>
        public void Register(IRegistrator container)
        {
            // Translators - many
            container.Register<DalteNo.Configurations.Internals.Translators.ITranslator, DalteNo.Configurations.Internals.Translators.ChangedKeyTranslator>();
            // Repeated registrations of one interface without a service key are added alongside
            // the earlier ones rather than replacing them, which DryIoc allows by default.
            // Resolving a single ITranslator would then be ambiguous, so these are usable as a
            // collection such as IEnumerable<ITranslator>.
            container.Register<DalteNo.Configurations.Internals.Translators.ITranslator, DalteNo.Configurations.Internals.Translators.CommonConfigTranslator>();
            container.Register<DalteNo.Configurations.Internals.Translators.ITranslator, DalteNo.Configurations.Internals.Translators.EnvironmentalTranslator>();
            container.Register<DalteNo.Configurations.Internals.Translators.ITranslator, DalteNo.Configurations.Internals.Translators.ApplicationSpecificConfigTranslator>();
            container.Register<DalteNo.Configurations.Internals.Translators.ITranslator, DalteNo.Configurations.Internals.Translators.LegacyAzureEnvironmentTranslator>();


            // Value Providers - many
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.OverrideFileValueProvider>();
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.EnvironmentValueProvider>();
            // The condition resolves ConfigurationOverrides at request time and drops this
            // provider when DisableFileSource is true. A configuration built under that flag
            // therefore reads nothing through FileConfigValueProvider, while the other providers
            // remain.
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.FileConfigValueProvider>(Setup.With(condition: req => !req.Container.Resolve<ConfigurationOverrides>().DisableFileSource));
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.SensorConfigValueProvider>();
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.TeamServerValueProvider>();
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.InternalValueProvider>();
            container.Register<DalteNo.Configurations.Internals.ValueProviders.IValueProvider, DalteNo.Configurations.Internals.ValueProviders.DefaultValueProvider>();

            // Value Sources - many
            container.RegisterMany<DalteNo.Configurations.Internals.ValueSources.FileConfigValueSource>(Reuse.Singleton);
            // RegisterMany with Reuse.Singleton creates one instance per source for the
            // container's lifetime and exposes it under each service type the class implements.
            // Every resolution of any of those types yields that same object.
            container.RegisterMany<DalteNo.Configurations.Internals.ValueSources.InternalConfigValueSource>(Reuse.Singleton);
            container.RegisterMany<DalteNo.Configurations.Internals.ValueSources.SensorConfigValueSource>(Reuse.Singleton);
            container.RegisterMany<DalteNo.Configurations.Internals.ValueSources.DefaultValueSource>(Reuse.Singleton);
            container.RegisterMany<DalteNo.Configurations.Internals.ValueSources.OverrideFileValueSource>(Reuse.Singleton);

            // Value Converters - many

            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.ArrayValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.BoolValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.IntValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.StringValueConverter>();
            // The six enum converters correspond by name to the six enum types that
            // ConfigurationEnumExtensions reads, alongside the bool, int, string and array
            // converters above.
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.LogLevelValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.ServerEnvironmentValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.StackTraceConfigurationValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.SyslogConnectionTypeValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.SyslogSeverityValueConverter>();
            container.Register<DalteNo.Configurations.Internals.ValueConverters.IValueConverter, DalteNo.Configurations.Internals.ValueConverters.Enums.ProtectionModeValueConverter>();

            // Value Overriders - many
            container.Register<DalteNo.Configurations.Internals.ValueOverriders.IValueOverrider, DalteNo.Configurations.Internals.ValueOverriders.StandardValueOverrider>();

            // Each of these interfaces has exactly one registration, so it can be resolved singly.
            // No reuse is given, so DryIoc's default transient reuse builds a new instance per
            // resolution.
            container.Register<DalteNo.Configurations.Internals.IValueConvertersContainer, DalteNo.Configurations.Internals.ValueConvertersContainer>();
            container.Register<DalteNo.Configurations.Internals.IValueOverridersContainer, DalteNo.Configurations.Internals.ValueOverridersContainer>();
            container.Register<DalteNo.Configurations.Internals.ITranslationBuilder, DalteNo.Configurations.Internals.TranslationBuilder>();
            container.Register<DalteNo.Configurations.Internals.IValueProvidersContainer, DalteNo.Configurations.Internals.ValueProvidersContainer>();
            // Registered as its own concrete type, so consumers must ask for KeyGenerator itself
            // rather than an interface.
            container.Register<DalteNo.Configurations.Internals.KeyGenerator>();

            // Registered with default reuse and no interface; the file-provider condition above
            // resolves it by this concrete type.
            container.Register<ConfigurationOverrides>();
            // user configuration
            container.Register<IConfiguration, Configuration>(Reuse.Singleton);

            // configuration change tracker
            container.Register<IConfigurationChangeTracker, ConfigurationChangeTracker>(Reuse.Singleton);
        }
    }
}
