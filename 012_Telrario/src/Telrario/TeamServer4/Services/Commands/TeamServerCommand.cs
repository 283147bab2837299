/*
 * Base for the MediatR requests sent to the server, carrying routing fields, a typed body and a
 * client.
 */
using Telrario.TeamServer4.Clients.TeamServer;
using MediatR;

namespace Telrario.TeamServer4.Services.Commands
{
	public abstract class TeamServerCommand<T> : IRequest<ITeamServerCommandResult>
	{
		public string ServerHostName { get; set; }
		public string ServerPath { get; set; }
		public string ServerType { get; set; }
		public string AppLanguage { get; set; }
		public string AppName { get; set; }
		public string AppPath { get; set; }
		public T RequestBody { get; protected set; }
		/// <summary>
		/// Fixed at construction, so a queued command keeps the client it was built with.
		/// </summary>
		public ITeamServerClient Client { get; }

		protected TeamServerCommand(ITeamServerClient client)
		{
			Client = client;
		}
	}
}
