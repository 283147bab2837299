/*
 * Bundles the server info, sensors application info and server supplemental data for the running
 * environment.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform
{
    public interface ISensorsEnvironment
    {
        IRequestServerInfo ServerInfo { get; }
        SensorsApplicationInfo AppInfo { get; }
        ServerSupplementalData SupplementalData { get; }
    }
}
