/*
 * Builds the sensor configuration DTO by copying every configuration key's string value, resolved
 * against the features and app settings, into a dictionary. It then adds the protect settings and
 * pattern searcher settings, which are loaded from local resources in the common assembly
 * directory for .NET.
 */
using DalteNo.Configurations;
using DalteNo.ProtectResources;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace Telrario.TeamServer4
{
  public class SensorConfigHelper : ISensorConfigHelper
  {
    private readonly SearcherSettingsLoader _searcherSettingsLoader;

    public SensorConfigHelper(IRuntimeUtil runtimeUtil)
    {
      var loader = new LocalResourceLoader(runtimeUtil.CommonAssemblyDirectory);
      _searcherSettingsLoader = new SearcherSettingsLoader(loader, ".NET"); 
    }

    public SensorConfigDTO GetSensorConfig(IConfiguration config, Features features, AppCreationSettings appSettings)
    {
      var sensorConfig = new SensorConfigDTO
      {
        Values = new SerializableDictionary<string, string>()
      };

      foreach (var key in config.GetKeys())
      {
        var value = config.GetStringValue(key, features, appSettings);

        // The value is fetched before the key check, but empty keys are never stored. A repeated
        // key overwrites the earlier entry.
        if (!string.IsNullOrEmpty(key))
          sensorConfig.Values[key] = value;
      }

      sensorConfig.Protect = new ProtectSettings(features.Protect);
      sensorConfig.SearcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(features.Protect, config); 
      return sensorConfig;
    }
  }
}
