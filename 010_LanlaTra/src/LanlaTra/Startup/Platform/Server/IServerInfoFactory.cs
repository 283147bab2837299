/*
 * Creates the request server info object.
 */
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform.Server
{
    public interface IServerInfoFactory
    {
        IRequestServerInfo Create();
    }
}
