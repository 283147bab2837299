/*
 * Bundles the server info, supplemental server data and application info built by
 * SensorsEnvironmentFactory into one ISensorsEnvironment, with each set once in the constructor.
 * The ServerInfo object itself stays mutable: ServerStartReporter later sets its FeatureConfig.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform
{
    public class SensorsEnvironment : ISensorsEnvironment
    {
        public IRequestServerInfo ServerInfo { get; }
        public SensorsApplicationInfo AppInfo { get; }
        public ServerSupplementalData SupplementalData { get; }

        public SensorsEnvironment(IRequestServerInfo serverInfo,
                                  ServerSupplementalData supplementalData,
                                  SensorsApplicationInfo appInfo)
        {
            ServerInfo = serverInfo;
            SupplementalData = supplementalData;
            AppInfo = appInfo;
        }
    }
}
