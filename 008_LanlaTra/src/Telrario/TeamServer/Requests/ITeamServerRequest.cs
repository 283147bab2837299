using System;
using System.IO;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.TeamServerMessages.Details;
using Telrario.TeamServer.Interfaces;

namespace Telrario.TeamServer.Requests
{
	/// <summary>
	/// Interface implemented by all TeamServer requests.
	/// </summary>
	/// 
	/// <remarks>
	/// Each type that implements this interface will hold all external contextual data
	/// such as information about the <see cref="Interfaces.IRequestServerInfo"/> and
	/// <see cref="SensorsApplicationInfo"/> of the originating request. This allows us
	/// to pass request type instances between objects and not concern ourselves about
	/// other unrelated types.
	/// </remarks>
	/// 
	public interface ITeamServerRequest
	{
		/// <summary>
		/// <see cref="SensorsApplicationInfo"/> holding data about the application
		/// this request instance was generated within.
		/// </summary>
		/// 
		/// <remarks>
		/// After instantiation, we call a common setter method in the
		/// <see cref="Services.TeamServerQueueProcessingService"/> that gets RuntimeProvider
		/// dependencies from <see cref="Services.TeamServerQueueProcessingService"/> and
		/// the <see cref="Http.TeamServerCommunicationHandler"/>.
		/// </remarks>
		/// 
		SensorsApplicationInfo Application { get; set; }

		/// <summary>
		/// <see cref="IRequestServerInfo"/> holding data about the server type.
		/// </summary>
		/// 
		/// <remarks>
		/// See the remarks section for
		/// <see cref="Application"/> for more information.
		/// </remarks>
		/// 
		IRequestServerInfo Server { get; set; }

		/// <summary>
		/// Fate.
		/// </summary>
		/// 
		/// <remarks>
		/// See the remarks section for <see cref="Application"/>.
		/// </remarks>
		/// 
		string Fate { get; set; }

		/// <summary>
		/// Identifies the http verb needed to invoke this request.
		/// </summary>
		/// 
		/// <remarks>
		/// We use this value to assist us in generating http request messages and
		/// determining if the endpoint requires any sort of preflight checks.
		/// </remarks>
		/// 
		TeamServerBaseRequest.HttpRequestMethod HttpVerb { get; }

		/// <summary>
		/// Defines the content type needed by the request.
		/// </summary>
		/// 
		string ContentType { get; }

		/// <summary>
		/// Defines the servicepath needed by the request (url).
		/// </summary>
		/// 
		string ServicePath { get; }

		/// <summary>
		/// Indicates if the request requires a preflight operation.
		/// This is derived from the <see cref="ServicePath"/> value.
		/// </summary>
		/// 
		bool RequiresPreflight { get; }

		/// <summary>
		/// Get the preflight object from the preflight response if you want to
		/// for example check something before making the actual request.
		/// </summary>
		/// 
		/// <param name="key">Key used to retrieve <see cref="PreflightMessageDTM"/> object.</param>
		/// 
		/// <returns><see cref="PreflightMessageDTM"/> instance.</returns>
		/// 
		PreflightMessageDTM GetPreflightObject( int key );

		/// <summary>
		/// Gets the <see cref="Stream"/> holding the request message body.
		/// </summary>
		/// 
		/// <remarks>
		/// This method is used to create the stream that will be consumed eventually
		/// by a <see cref="System.Net.Http.HttpMessageContent"/> instance. The caller
		/// is responsible for disposing of the stream outside of this scope.
		/// </remarks>
		/// 
		/// <returns><see cref="Stream"/> for the request message body.</returns>
		/// 
		/// <seealso cref="System.IDisposable"/>
		/// 
		Stream GetRequestBody();

		/// <summary>
		/// Gets the hash value used to identify the uniqueness of the request.
		/// This is used in the preflight call.
		/// </summary>
		/// 
		/// <returns><c>long</c> value for request hash.</returns>
		/// 
		long GetDataHash();

		/// <summary>
		/// Processes the http response for the enclosing request and creates an
		/// instance of the currently selected response type.
		/// </summary>
		/// 
		/// <param name="response">Http response to process.</param>
		/// 
		/// <seealso cref="TelrarioHttpResponseMessage"/>
		/// 
		Task<TeamServerResponse> ProcessHttpResponse( TelrarioHttpResponseMessage response);

	}
}
