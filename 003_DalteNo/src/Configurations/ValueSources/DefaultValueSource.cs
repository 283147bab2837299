/*
 * Reads a YAML resource embedded in the assembly that holds DefaultValueProvider into a flat
 * key/value dictionary when Initialize runs, then answers lookups from that dictionary, so
 * TryGetValue depends on Initialize having run first.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DalteNo.Configurations.Util;
using DalteNo.Configurations.ValueProviders;

namespace DalteNo.Configurations.ValueSources
{
    public class DefaultValueSource : ValueSource
    {
        private const string DEFAULT_RESOURCE_NAME = "DalteNo.CommonConfig.default.yaml";

        private Dictionary<string, string> _defaults;

        public override void Initialize()
        {
            var assembly = typeof(DefaultValueProvider).Assembly;

            using (var stream = assembly.GetManifestResourceStream(DEFAULT_RESOURCE_NAME))
            {
                if (stream == null)
                {
                    // A missing resource stops startup here instead of leaving an empty set of
                    // defaults.
                    throw new FileNotFoundException($"Failed to find '{DEFAULT_RESOURCE_NAME}' in assembly: {assembly.FullName}.");
                }
                _defaults = YamlParser.ParseCommonConfigIntoDictionary(stream);
            }
        }

        public bool TryGetValue(string key, out string value)
        {
            return _defaults.TryGetValue(key, out value);
        }
    }
}
