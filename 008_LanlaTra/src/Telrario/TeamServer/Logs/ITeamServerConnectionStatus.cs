using System;


namespace Telrario.TeamServer.Logs
{
	/// <summary>
	/// Interface defining the connection status channel for the agent status log.
	/// This interface is used in the http class to write any sort of TeamServer
	/// communication to the agent status log.
	/// </summary>
	/// 
	public interface ITeamServerConnectionStatus
	{
		/// <summary>
		/// Status update for new TeamServer connection attempt.
		/// </summary>
		/// 
		void TeamServerConnected();

		/// <summary>
		/// Log TeamServer disconnect.
		/// </summary>
		/// 
		/// <param name="errorMessage">Reason for disconnect.</param>
		/// <param name="responseCode">HTTP response code from disconnect.</param>
		/// 
		void TeamServerDisconnected( string errorMessage, int responseCode );

		/// <summary>
		/// Log RESTful failure
		/// </summary>
		/// 
		/// <remarks>
		/// For cases where the error was an ApplicationException thrown within the
		/// http library. NOTE: this was not implemented in version2 back when the interface
		/// was a part of the dotnet sensor.
		/// </remarks>
		/// 
		/// <param name="errorMessage">Error message.</param>
		/// 
		void RequestError( string errorMessage );
	}
}
