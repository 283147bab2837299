/*
 * Builds the configuration snapshot sent to a sensor. Every non-empty key from the supplied
 * configuration is copied with its string value resolved against the features and app settings,
 * then Protect settings and pattern-searcher settings from the feature set are attached. The
 * searcher loader is created once per helper, reads resources from the common assembly directory,
 * and is reused by every call.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.ProtectResources;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace Telrario.TeamServer4
{
    public class SensorConfigHelper : ISensorConfigHelper
    {
        private readonly SearcherSettingsLoader _searcherUpdateHelper;

        public SensorConfigHelper(IRuntimeUtil runtimeUtil)
        {
            // NOTE: This hard-codes the language
            _searcherUpdateHelper = new SearcherSettingsLoader(new LocalResourceLoader(runtimeUtil.CommonAssemblyDirectory), ".NET");
        }

        public SensorConfigDTO GetSensorConfig(
            IConfiguration config,
            Features features,
            AppCreationSettings appSettings)
        {
            var configDto = new SensorConfigDTO
            {
                Values = new SerializableDictionary<string, string>()
            };

            // all settings that the sensor may edit must be included
            foreach (var key in config.GetKeys())
            {
                var value = config.GetStringValue(key, features, appSettings);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing.
                configDto.Values[key] = value;
            }

            configDto.Protect = new ProtectSettings(features.Protect);
            configDto.SearcherSettings = _searcherUpdateHelper.GetPatternSearcherSettings(features.Protect, config);
            return configDto;
        }
    }
}
