using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Telrario.TeamServer.Services.Commands;


namespace Telrario.TeamServer.Services
{
	/// <summary>
	/// Defines a service abstraction for communicating with Team Server.
	/// </summary>
	/// <remarks>
	/// Previous the approach was to implement an iterator over a queue
	/// object that contains requests. Requests would be executed against
	/// a native RESTful client that handled all the network plumbing, this
	/// included error handling, preflight requests, and data serialization.
	/// 
	/// The new approach is to wrap the client in a message processor. If you
	/// are familiar with the MVC pattern for ASP.NET, then the concept of a
	/// message processor is similar in nature to a controller; it is the squishy
	/// center of the entire application that holds all the pieces together. It
	/// implements an interface, takes in a data object specified in the interface,
	/// and handles calling the RESTful client, implements preflight checks if
	/// appropriate, and takes care of anything else TeamServer will need handling
	/// before sending particular data answers to TeamServer.
	/// 
	/// Breaking this type out helps abstract some of the concerns that where tangled
	/// up with the TeamServerQueueProcessingService in the previous code base.
	/// </remarks>
	/// 
	public interface ITeamServerService: IDisposable
	{
		/// <summary>
		/// Indicates to the service that it should start processing requests
		/// implementing <see cref="Core.Interfaces.ITeamServerQueueRequest"/> from the
		/// service request table <see cref="TeamServerCommunications"/> generated in a RESTful
		/// request operation.
		/// </summary>
		/// 
		/// <returns>Task for await-able</returns>
		/// 
		Task Start( CancellationToken cancellationToken );

		/// <summary>
		/// Enqueue a command into the command queue.
		/// </summary>
		/// <param name="command">Command to enqueue.</param>
		void EnqueueCommand( IRequest<ITeamServerCommandResult> command );
	}
}
