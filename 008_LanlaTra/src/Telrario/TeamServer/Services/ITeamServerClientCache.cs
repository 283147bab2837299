/*
 * A disposable source of ITeamServerClient, with Get returning a client and a parameterless
 * Invalidate.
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
