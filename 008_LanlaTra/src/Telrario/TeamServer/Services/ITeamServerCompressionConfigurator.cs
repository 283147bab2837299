using System.Net.Http.Headers;


namespace Telrario.TeamServer.Services
{
	/// <summary>
	/// Configuration container for holding settings around compression RESTful communication.
	/// Settings are used at the HttpClient level.
	/// </summary>
	/// 
	public interface ITeamServerCompressionConfigurator
	{
		/// <summary>
		/// Read when the HttpClient is built, so a change affects only clients created afterwards.
		/// </summary>
		bool UseCompression { get; set; }
	}
}
