/*
 * Creates the request server info and takes no input.
 */
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform.Server
{
    public interface IServerInfoFactory
    {
        IRequestServerInfo Create();
    }
}
