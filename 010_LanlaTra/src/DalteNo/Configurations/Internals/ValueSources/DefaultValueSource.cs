/*
 * Supplies default setting values read from a YAML file embedded in the assembly. Initialize must
 * run first; before that the dictionary is empty and every lookup fails.
 */
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Utilities;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class DefaultValueSource : ValueSource
    {
        private const string DefaultConfigFilename = "DalteNo.Configurations.Defaults.yaml";
        private readonly IYamlParser _yamlParser;

        private Dictionary<string, YamlSetting> _configValues = new Dictionary<string, YamlSetting>();

        public DefaultValueSource(YamlParser yamlParser)
        {
            _yamlParser = yamlParser;
        }

        public override void Initialize()
        {
            // The resource is looked up in the assembly that holds DefaultValueProvider.
            var assembly = typeof(DefaultValueProvider).Assembly;

            using (var stream = assembly.GetManifestResourceStream(DefaultConfigFilename))
            {
                // A missing resource is a hard failure, so IsInitialized is never set.
                if (stream == null)
                {
                    throw new FileNotFoundException(
                        $"Failed to find '{DefaultConfigFilename}' in assembly: {assembly.FullName}.");
                }

                // The parser's second output is discarded; only the parsed settings are kept.
                _configValues = _yamlParser.Parse(stream, out var _);
            }
            IsInitialized = true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            // A key not found in the YAML yields a null value and false, so lookup can fall to
            // another source.
            if (_configValues.TryGetValue(key, out var setting))
            {
                value = setting.Value;
                return true;
            }
            value = null;
            return false;
        }
    }
}
