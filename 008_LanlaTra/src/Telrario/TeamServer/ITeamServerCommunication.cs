using System;
using System.Threading.Tasks;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Requests;


namespace Telrario.TeamServer
{
	/// <summary>
	/// Interface defining the communication channel between the enclosing application
	/// instance and a remote TeamServer instance.
	/// </summary>
	/// 
	public interface ITeamServerCommunication: IDisposable
	{
		/// <summary>
		/// Enqueues <see cref="TeamServerBaseRequest"/> instances into local queue.
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// 
		void EnqueueRequest( TeamServerBaseRequest request );

		/// <summary>
		/// Sends the request to TeamServer and waits for TeamServer to respond.
		/// </summary>
		/// 
		/// <param name="teamServerRequest">Request.</param>
		/// 
		/// <returns>Reponse of <see cref="TeamServerResponse"/> type.</returns>
		/// 
		TeamServerResponse SendRequestAndWaitForResponse( TeamServerBaseRequest teamServerRequest );
		
		/// <summary>
		/// Sends the provided request to TeamServer.
		/// </summary>
		/// 
		/// <param name="teamServerRequest">Request.</param>
		/// 
		/// <returns>Task Of <see cref="TeamServerResponse"/>.</returns>
		/// 
		Task<TeamServerResponse> SendRequest( TeamServerBaseRequest teamServerRequest );

		/// <summary>
		/// Sends the provided request to TeamServer using the provided cancellation
		/// token.
		/// </summary>
		/// 
		/// <param name="teamServerRequest">Request.</param>
		/// <param name="connectionCancellationToken">Cancel async request.</param>
		/// 
		/// <returns>Task Of <see cref="TeamServerResponse"/>.</returns>
		/// 
		Task<TeamServerResponse> SendRequest( TeamServerBaseRequest teamServerRequest, System.Threading.CancellationToken connectionCancellationToken );
	}
}
