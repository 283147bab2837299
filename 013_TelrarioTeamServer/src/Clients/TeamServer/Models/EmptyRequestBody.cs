namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	/// <summary>
	/// The server API uses a post body as a basis for the JSON request signature, and therefore any endpoint that does not
	/// require input parameters should still send an empty post body, rather than default to GET and/or put parameters onto
	/// the query string.
	/// </summary>
	public class EmptyRequestBody
	{
	}
}
