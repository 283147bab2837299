/*
 * Contract for a client that sends sensor messages and app pool status, and fetches an app's
 * configuration, policy and configuration updates.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Client
{
    public interface IMessageClient
    {
        void SendMessage(SensorMessage sensorMessage);

        ConfigPolicyDTO GetConfigurationAndPolicyForApp(AppInfo app, bool netCore);

        void SendAppPoolStatus(string appPoolName, int status);

        SensorConfigUpdateDTO GetConfigUpdate(AppInfo app, int configVersion);
    }
}
