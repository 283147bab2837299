using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;


namespace Telrario.TeamServer
{
	/// <summary>
	/// Interface that allows communication between the enclosing application and the
	/// TeamServer.
	/// </summary>
	/// 
	public interface IReportingClient
	{
		/// <summary>
		/// Gets the current number of items in the queue.
		/// </summary>
		/// 
		/// <returns>Current number of items in queue.</returns>
		/// 
		int GetQueuedCount();

		/// <summary>
		/// Sends <see cref="TeamServerBaseRequest"/> to TeamServer.
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// 
		/// <returns>Response as <see cref="TeamServerResponse"/>.</returns>
		/// <seealso cref="ResponseStatus"/>
		/// 
		TeamServerResponse Send( TeamServerBaseRequest request );

		/// <summary>
		/// Sends <see cref="TeamServerBaseRequest"/> to TeamServer.<para/>
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// 
		/// <returns>Response as <see cref="Task{TeamServerResponse}"/>.</returns>
		/// <seealso cref="ResponseStatus"/>
		/// 
		Task<TeamServerResponse> SendAsync( TeamServerBaseRequest request );

		/// <summary>
		/// Sends <see cref="TeamServerBaseRequest" /> to TeamServer.
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// <param name="connectionCancellationToken">Cancellation token for canceling an asynchronous send call.</param>
		/// 
		/// <returns>Response as <see cref="TeamServerResponse"/>.</returns>
		/// <seealso cref="ResponseStatus"/>
		///  
		Task<TeamServerResponse> SendAsync( TeamServerBaseRequest request, CancellationToken connectionCancellationToken );

		/// <summary>
		/// Releases the resources held by the client.
		/// </summary>
		/// 
		void Dispose();

	}
}
