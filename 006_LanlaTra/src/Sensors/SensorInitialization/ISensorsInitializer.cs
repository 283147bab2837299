/*
 * Declares one entry point that initializes sensors from a configuration policy.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Sensors.SensorInitialization
{
    public interface ISensorsInitializer
    {
        void Initialize(ConfigPolicyDTO configPolicy);
    }
}
