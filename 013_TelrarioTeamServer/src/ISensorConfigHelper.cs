using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace Telrario.TeamServer
{
    /// <summary>
    /// The result merges local ts_* configuration with features and app settings sent by the
    /// server.
    /// </summary>
    public interface ISensorConfigHelper
    {
        /// <summary>
        /// Returns the proper combination of config values used to initialize the sensor.
        /// </summary>
        /// <param name="config">The configuration containing the ts_* values set on the agent</param>
        /// <param name="features">The agent's features settings received from TeamServer</param>
        /// <param name="appSettings">The agents application settings received from TeamServer</param>
        SensorConfigDTO GetSensorConfig(IConfiguration config, Features features, AppCreationSettings appSettings);
    }
}
