/*
 * Immutable holder that bundles server info, supplemental server data and application info into
 * one ISensorsEnvironment, storing each value exactly as given with no null checks.
 */
using Telrario.TeamServer.Interfaces;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using Telrario.TeamServer;

namespace LanlaTra.Startup.Platform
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
