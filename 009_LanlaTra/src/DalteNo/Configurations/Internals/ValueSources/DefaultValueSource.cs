/*
 * Loads default settings from a YAML resource embedded in the assembly and answers lookups by
 * dotted key from the flattened result.
 */
using DalteNo.Configurations.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class DefaultValueSource : ValueSource
    {
        private const string DefaultsSource = "DalteNo.Configurations.Defaults.yaml";
        private readonly YamlParser _yamlParser;
        /// <summary>
        /// Null until Initialize runs, so TryGetValue must not be called before it.
        /// </summary>
        private Dictionary<string, string> _defaults;

        public DefaultValueSource(YamlParser yamlParser)
        {
            _yamlParser = yamlParser;
        }

        public override void Initialize()
        {
            // The resource is looked up in the assembly that holds DefaultValueProvider.
            var assembly = typeof (DefaultValueProvider).Assembly;
            using (var stream = assembly.GetManifestResourceStream(DefaultsSource))
            {
                if (stream == null)
                    throw new FileNotFoundException("Failed to find '" + DefaultsSource + "' in assembly: " + assembly.FullName + ".");

                // A malformed resource gives an empty dictionary here, since the parser logs
                // errors rather than throwing.
                _defaults = _yamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            return _defaults.TryGetValue(key, out value);
        }
    }
}
