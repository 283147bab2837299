/*
 * Loads built-in defaults from a YAML resource embedded in the assembly holding
 * DefaultValueProvider into a dictionary that TryGetValue reads. Initialize must run first, since
 * the dictionary is null until then.
 */
using DalteNo.Configurations.Util;
using DalteNo.Configurations.ValueProviders;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalteNo.Configurations.ValueSources
{
	public class DefaultValueSource : ValueSource
	{
		private const string CommonConfigFileName = "DalteNo.CommonConfig.default.yaml";

		private Dictionary<string, string> _commonConfiguration;

		public override void Initialize()
		{
			var sensorsAssembly = typeof(DefaultValueProvider).Assembly;
			var assembly = sensorsAssembly;
			var defaultYamlStream = assembly.GetManifestResourceStream(CommonConfigFileName);
			try
			{
				if (defaultYamlStream == null)
				{
					// A missing resource fails initialization outright rather than leaving an
					// empty default set.
					throw new FileNotFoundException($"Failed to find '{CommonConfigFileName}' in assembly: {assembly.FullName}.");
				}

				_commonConfiguration = YamlParser.ParseCommonConfigIntoDictionary(defaultYamlStream);
			}
			finally
			{
				// Runs whether parsing succeeds or throws.
				defaultYamlStream?.Dispose();
			}
		}

		public bool TryGetValue(string key, out string value)
		{
			return _commonConfiguration.TryGetValue(key, out value);
		}
	}
}
