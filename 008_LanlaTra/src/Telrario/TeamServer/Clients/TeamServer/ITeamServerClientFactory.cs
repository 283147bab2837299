/*
 * Declares a disposable factory that creates ITeamServerClient instances and raises
 * TeamServerClientUpdated.
 */
using System;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Services;
using Telrario.TeamServer.Http;


namespace Telrario.TeamServer.Clients.TeamServer
{
	/// <summary>
	/// Handlers receive only a sender and plain EventArgs, so no details travel with the event.
	/// </summary>
	public delegate void TeamServerClientUpdated( object sender, EventArgs e );

	public interface ITeamServerClientFactory : IDisposable
	{
		event TeamServerClientUpdated TeamServerClientUpdated;
		
		ITeamServerClient Create();
	}
}
