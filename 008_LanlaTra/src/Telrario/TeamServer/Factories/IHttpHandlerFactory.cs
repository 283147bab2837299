using System.Net.Http;


namespace Telrario.TeamServer.Factories
{
	/// <summary>
	/// Factory interface for generating <see cref="HttpMessageHandler"/> implementing types.
	/// </summary>
	/// 
	/// <remarks>
	/// Defines a structure for injecting <see cref="ITeamServerCommunication"/>
	/// dependencies into the <see cref="HttpClient"/>.<br/>
	/// <br/>
	/// NOTE: all implementors of this interface should be transient.
	/// </remarks>
	/// 
	/// <seealso cref="ITeamServerCommunication"/>
	/// 
	public interface IHttpHandlerFactory
	{
		/// <summary>
		/// Creates an instance of the <see cref="HttpMessageHandler"/> implementing class.
		/// </summary>
		/// 
		/// <returns>A instance of the <see cref="HttpMessageHandler"/> implementing class.</returns>
		/// 
		/// <remarks>
		///   See [http native messagehandler](http://www.asp.net/web-api/overview/working-with-http/http-client-message-handlers)
		/// </remarks>
		/// 
		HttpMessageHandler Create();
	}
}
