using System;
using DalteNo;
using DalteNo.TeamServerMessages;


namespace Telrario.TeamServer.Interfaces
{
	/// <summary>
	/// Data holder for server information in sensors requests.
	/// </summary>
	/// 
	/// <remarks>
	/// This type of data is generaly used in requests coming from the running instance.
	/// The <see cref="Requests.TeamServerBaseRequest"/> types use an implementation of this
	/// type to populate requests with the valid runtime server details to be serialized
	/// as a part of the request.
	/// </remarks>
	/// 
	public interface IRequestServerInfo
	{
		/// <summary>
		/// Raised when FeatureConfig is replaced, so dependants can react to the new runtime
		/// settings.
		/// </summary>
		event EventHandler<FeatureConfigUpdatedArgs> FeatureConfigUpdated;

		/// <summary>
		/// Type this server was detected as, web vs console.
		/// </summary>
		/// 
		string ServerType { get; }

		/// <summary>
		/// Path to the current application on the server.
		/// </summary>
		/// 
		/// <remarks>
		/// This will most likely be a physical path (x:/www/folder/example).
		/// </remarks>
		/// 
		string ServerPath { get; }

		/// <summary>
		/// Name of this server.
		/// </summary>
		/// 
		/// <remarks>
		/// Server name will be auto-deducted based on the current application context.
		/// </remarks>
		/// 
		string ServerName { get; }

		/// <summary>
		/// Marker that helps us know when the last request from this server instance
		/// was made.
		/// </summary>
		/// 
		DateTime ServerActivityLastUpdate { get; set; }

		/// <summary>
		/// Publicly accessible representation of the current runtime feature
		/// configuration.
		/// </summary>
		/// 
		ServerFeatureConfig FeatureConfig { get; set; }
	}
}
