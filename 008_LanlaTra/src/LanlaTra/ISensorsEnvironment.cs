using DalteNo.TeamServerMessages;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    public interface ISensorsEnvironment
    {
        IRequestServerInfo ServerInfo { get; }
        SensorsApplicationInfo AppInfo { get; }
        ServerSupplementalData SupplementalData { get; }
    }
}
