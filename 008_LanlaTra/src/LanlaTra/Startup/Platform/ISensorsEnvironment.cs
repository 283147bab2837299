/*
 * Gives a read-only view of the environment: the request server info, the application info and the
 * server supplemental data.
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
