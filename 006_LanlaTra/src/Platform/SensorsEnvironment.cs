/*
 * Holds the server info, supplemental server data and application info for one hosting
 * environment, all set once in the constructor and exposed read-only.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform
{
    public class SensorsEnvironment : ISensorsEnvironment
    {
        public IRequestServerInfo ServerInfo { get; }
        public SensorsApplicationInfo AppInfo { get; }
        public ServerSupplementalData SupplementalData { get; }

        public SensorsEnvironment(IRequestServerInfo serverInfo, ServerSupplementalData supplementalData, SensorsApplicationInfo appInfo)
        {
            ServerInfo = serverInfo;
            SupplementalData = supplementalData;
            AppInfo = appInfo;
        }
    }
}
