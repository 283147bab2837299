using System;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Wrappers;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// The agent's real Configuration over its environment variables and embedded defaults (no
    /// settings file), as the Assess rules read it.
    /// </summary>
    internal static class AssessTestConfig
    {
        public static IConfiguration Create()
        {
            var keyMap = new ChangedKeyMap();
            var translations = new TranslationBuilder(new ITranslator[]
            {
                new CommonConfigTranslator(), new EnvironmentalTranslator(keyMap), new ChangedKeyTranslator(keyMap)
            });
            var converters = new ValueConvertersContainer(new IValueConverter[]
            {
                new StringValueConverter(), new BoolValueConverter(), new IntValueConverter(), new ArrayValueConverter()
            });
            var keys = new KeyGenerator();
            var validator = new ConfigValidator(new ConfigKeySource(), converters, new CsvValidator(), new MetadataValidator(), keyMap, new TelrarioUrlValidator());
            var movedKeyLogger = new MovedKeyLogger(keys, keyMap);
            var providers = new ValueProvidersContainer(new IValueProvider[]
            {
                new EnvironmentValueProvider(new EnvironmentValueSource(new EnvironmentWrap(), validator, movedKeyLogger), translations),
                new DefaultValueProvider(new DefaultValueSource(new YamlParser()), translations)
            });
            return new Configuration(providers, translations, converters, new ValueOverridersContainer(Array.Empty<IValueOverrider>()), keys);
        }
    }
}
