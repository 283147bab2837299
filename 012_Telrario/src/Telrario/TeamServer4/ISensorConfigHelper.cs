/*
 * Builds a sensor configuration DTO from configuration, feature flags and application creation
 * settings.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer4
{
    public interface ISensorConfigHelper
    {
        SensorConfigDTO GetSensorConfig(IConfiguration config, Features features, AppCreationSettings appSettings);
    }
}
