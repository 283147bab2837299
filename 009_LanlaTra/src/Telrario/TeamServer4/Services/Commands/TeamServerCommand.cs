/*
 * Base MediatR request for team server calls. It carries the server and app identifiers, a typed
 * body that only subclasses can set, and the client that the handler sends it through.
 */
using Telrario.TeamServer4.Clients.TeamServer;
using MediatR;

namespace Telrario.TeamServer4.Services.Commands
{
    public abstract class TeamServerCommand<T> : IRequest<ITeamServerCommandResult>
    {
        public string ServerHostName { get; set; }

        public string ServerPath { get; set; }

        public string ServerType { get;  set; }

        public string AppLanguage { get; set; }

        public string AppName { get; set; }

        public string AppPath { get; set; }

        public T RequestBody { get; protected set; }

        /// <summary>
        /// Set only in the constructor, so each command stays bound to one client.
        /// </summary>
        public ITeamServerClient Client { get; }

        protected TeamServerCommand(ITeamServerClient client)
        {
            Client = client;
        }
    }
}
