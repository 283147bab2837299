using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;


namespace Telrario.TeamServer.Http
{
	/// <summary>
	/// Adapter interface for implementing a http client communication channel to TeamServer.
	/// </summary>
	/// 
	/// <remarks>
	/// This interface is implemented by different communication protocols. <br/>
	/// <br/>
	/// Currently we only implement an http + webrequest based protocol.<br/>
	/// <br/>
	/// Before this interface most of the functionality was baked into the caller or
	/// hardcoded into specific logic that made swapping out the communication protocol
	/// a nightmare.
	/// </remarks>
	/// 
	/// <seealso cref="System.IDisposable"/>
	/// 
	public interface ITeamServerHttpClientWrap : IDisposable
	{
		/// <summary>
		/// Assert the current instance has a valid configuration to communicate
		/// with a remote TeamServer instance.
		/// </summary>
		/// 
		/// <returns>
		/// <see langword="True"/> if the configuration is valid, <see langword="false"/> otherwise.
		///	<code><![CDATA[
		/// if (ts.IsValid()) { /* send requests */ }
		/// ]]></code>
		/// </returns>
		/// 
		bool IsValid();

		/// <summary>
		/// Sends the provided request to TeamServer.
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// 
		/// <returns><see cref="TeamServerResponse"/> for sent request.</returns>
		/// 
		TeamServerResponse Send( TeamServerBaseRequest request );

		/// <summary>
		/// Sends the provided request to TeamServer asynchronously.
		/// </summary>
		/// 
		/// <param name="request">Request</param>
		/// 
		/// <returns><see cref="Task{TeamServerResponse}"/> for <see cref="TeamServerResponse"/>.</returns>
		/// 
		Task<TeamServerResponse> SendAsync( TeamServerBaseRequest request );

		/// <summary>
		/// Sends the provided request to TeamServer asychronously with support
		/// for cancellation.
		/// </summary>
		/// 
		/// <param name="request">Request.</param>
		/// <param name="connectionCancellationToken">Cancel async request.</param>
		/// 
		/// <returns><see cref="Task{TeamServerResponse}"/> for <see cref="TeamServerResponse"/>.</returns>
		/// 
		Task<TeamServerResponse> SendAsync( TeamServerBaseRequest request, CancellationToken connectionCancellationToken );
	}
}
