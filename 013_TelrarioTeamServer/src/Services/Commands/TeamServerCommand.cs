/*
 * Defines the result shape returned by the team server commands and the generic MediatR request
 * base that the send commands extend. Subclasses set the routing strings and a typed RequestBody
 * in their constructors. Handlers read these together with Client to make the HTTP call.
 */
using System;
using System.Net.Http;
using DalteNo.Logs;
using DalteNo.Logs.Instrumentation;
using DalteNo.ServiceAbstractions;
using DalteNo.Utilities;
using Telrario.TeamServer.Clients.ImmutableModel;
using Telrario.TeamServer.Clients.TeamServer;
using MediatR;

namespace Telrario.TeamServer.Services.Commands
{
    public interface ITeamServerCommandResult
    {
        bool IsSuccessStatusCode { get; set; }
        /// <summary>
        /// Only the delta form of Retry-After is captured, so a header given as a date leaves this
        /// null.
        /// </summary>
        TimeSpan? RetryAfterHeaderValue { get; set; }
        Uri RequestUri { get; set; }
    }

    public class TeamServerCommandResult : ITeamServerCommandResult
    {
        public bool IsSuccessStatusCode { get; set; }
        public  TimeSpan? RetryAfterHeaderValue { get; set; }
        public Uri RequestUri { get; set; }
        /// <summary>
        /// Present only on the concrete class, so code holding the interface must cast to read it.
        /// </summary>
        public System.Net.HttpStatusCode StatusCode { get; set; }
    }

    public abstract class TeamServerCommand<T> : IRequest<ITeamServerCommandResult>
    {
        public string ServerHostName { get; set; }

        public string ServerPath { get; set; }

        public string ServerType { get; set; }

        public string AppLanguage { get; set; }

        public string AppName { get; set; }

        public string AppPath { get; set; }

        /// <summary>
        /// The protected setter means only derived commands can assign the body.
        /// </summary>
        public T RequestBody { get; protected set; }

        public ITeamServerClient Client { get; }

        protected TeamServerCommand(ITeamServerClient client)
        {
            Client = client;
        }
    }
}
