/*
 * Bundles the server information, supplemental server data and application information for one
 * running instance into a single object; all three are set once in the constructor and exposed
 * through get-only properties.
 */
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    /// <summary>
    /// Data related to the specific instance of the sensor.
    /// </summary>
    public class SensorsEnvironment : ISensorsEnvironment
    {
        public IRequestServerInfo ServerInfo { get; }
        public SensorsApplicationInfo AppInfo { get; }
        public DalteNo.TeamServerMessages.ServerSupplementalData SupplementalData { get; }

        public SensorsEnvironment(IRequestServerInfo serverInfo, 
            DalteNo.TeamServerMessages.ServerSupplementalData supplementalData,
            SensorsApplicationInfo appInfo)
        {
            ServerInfo = serverInfo;
            SupplementalData = supplementalData;
            AppInfo = appInfo;
        }
    }
}
