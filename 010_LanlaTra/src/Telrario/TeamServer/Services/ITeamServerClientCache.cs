/*
 * Get returns an ITeamServerClient, while Invalidate and Dispose govern the lifetime of the cached
 * instance.
 */
using System;
using Telrario.TeamServer.Clients.TeamServer;

namespace Telrario.TeamServer.Services
{
    public interface ITeamServerClientCache : IDisposable
    {
        ITeamServerClient Get();

        void Invalidate();
    }
}
