using DalteNo.TeamServerMessages.AppCreate;
using Telrario.TeamServer.Requests;


namespace Telrario.TeamServer.ResponseProcessor
{
	/// <summary>
	/// Processes the response from the app/create request
	/// </summary>
	/// 
	public interface IAppCreateResponseProcessor
	{
		/// <summary>
		/// Turns the app/create response into settings for the given application; called after the
		/// request completes.
		/// </summary>
		AppCreationSettings Process( SensorsApplicationInfo app, TeamServerResponse tsResponse );
	}
}
