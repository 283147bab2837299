using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Protect.Resources;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using NLog;
using DalteNo.TeamServerMessages.AppCreate;

namespace Telrario.TeamServer
{
    /// <summary>
    /// A class to assist with sensor configuration retrieval and serialization.
    /// </summary>
    public class SensorConfigHelper : ISensorConfigHelper
    {
        private readonly SearcherSettingsLoader _searcherSettingsLoader;

        /// <summary>
        /// The searcher settings loader is built once here, with the ".NET" language tag and the
        /// common assembly directory, and reused for every call.
        /// </summary>
        public SensorConfigHelper(IRuntimeUtil runtimeUtil)
        {
            var resourceLoader = new LocalResourceLoader(runtimeUtil.CommonAssemblyDirectory);
            _searcherSettingsLoader = new SearcherSettingsLoader(resourceLoader, ".NET");
        }

        /// <summary>
        /// Collects the sensor configuration for the given config and features objects.
        /// </summary>
        /// <param name="config">Config.</param>
        /// <param name="features">Features.</param>
        /// <param name="appSettings">App settings.</param>
        /// <returns>A <see cref="SensorConfigDTO"/> with a populated protect rules list, settings, and log level
        /// settings.</returns>
        public SensorConfigDTO GetSensorConfig(IConfiguration config, Features features, AppCreationSettings appSettings)
        {
            // Values starts empty, so a config with no keys yields an empty map rather than null.
            var sensorConfig = new SensorConfigDTO { Values = new Dictionary<string, string>() };

            var configKeys = config.GetKeys();
            foreach (var keyName in configKeys)
            {
                // The value is read before the key is checked, so an empty key still costs a
                // lookup but is never stored.
                var value = config.GetStringValue(keyName, features, appSettings);
                if (!string.IsNullOrEmpty(keyName))
                {
                    // Indexer assignment, not Add, so a repeated key overwrites the earlier value
                    // instead of throwing.
                    sensorConfig.Values[keyName] = value;
                }
            }
            // protect config
            sensorConfig.Protect = new ProtectSettings(features.Protect);
            // Searcher settings depend on both the protect feature set and the config, so they
            // must be rebuilt whenever either changes.
            sensorConfig.SearcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(features.Protect, config);
            return sensorConfig;
        }
    }
}
