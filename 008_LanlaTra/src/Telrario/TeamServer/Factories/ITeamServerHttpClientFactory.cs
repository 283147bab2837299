using System.Net.Http;


namespace Telrario.TeamServer.Factories
{
	/// <summary>
	/// Factory interface for instantiating a <see cref="HttpClient"/> type.
	/// </summary>
	/// 
	/// <remarks>
	/// Supports extensibility for the agent. Currently this factory type exists
	/// to inject the <see cref="Telrario.TeamServer.Http.TeamServerCommunicationHandler"/>
	/// into every call we make to any TeamServer endpoint, but now that it exists
	/// we can inject other types of handlers that may have nothing to do with
	/// communicating with TeamServer.
	/// </remarks>
	/// 
	/// <seealso cref="ITeamServerCommunication"/>
	/// 
	public interface ITeamServerHttpClientFactory
	{
		/// <summary>
		/// Creates an instance of the <see cref="HttpClient"/> type.
		/// </summary>
		/// 
		/// <returns>An instance of a <see cref="HttpClient"/>.</returns>
		/// 
		HttpClient CreateHttpClient();
	}
}
