using System;
using System.Threading.Tasks;
using RestEase;
using Telrario.TeamServer.RestEase;
using Telrario.TeamServer.Clients.TeamServer.Models;
using Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig;
using Telrario.TeamServer.ResponseProcessor;


namespace Telrario.TeamServer.Clients.TeamServer
{
	/// <summary>
	/// RestEase builds the implementation from these attributes, so route templates and parameter
	/// names must match exactly or the proxy fails to generate.
	/// </summary>
	public interface ITeamServerClient : IDisposable
	{
		#region Headers

		/// <summary>
		/// User agent sent with each request.
		/// </summary>
		/// 
		[Header("User-Agent")]
		string UserAgent { get; set; }

		/// <summary>
		/// API Key for the organization this agent belongs to
		/// </summary>
		/// 
		[Header("API-Key")]
		string ApiKey { get; set; }

		/// <summary>
		/// Authorization header value.
		/// </summary>
		/// 
		[Header("Authorization")]
		string Authorization { get; set; }

		#endregion

		#region Agent Endpoints
		//
		// Agent base URL: 
		//	[SERVER_URL]agents/v1.0
		//
		/// <summary>
		/// Sends an observed route to TeamServer
		/// </summary>
		/// 
		/// <param name="serverHostName">TS hostname.</param>
		/// <param name="serverPath">TS server path.</param>
		/// <param name="serverType">TS server type.</param>
		/// <param name="appLanguage">TS app language.</param>
		/// <param name="appName">TS app name.</param>
		/// 
		/// <param name="body">Body.</param>
		/// 
		[Post("agents/v1.0/routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/observed")]
		[AllowAnyStatusCode]
		Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> RouteObserved(
			[Path( PathSerializationMethod.Serialized ) ]		string	serverHostName,
			[Path( PathSerializationMethod.Serialized ) ]		string	serverPath,
			[Path( PathSerializationMethod.Serialized ) ]		string	serverType,
			[Path( PathSerializationMethod.Serialized ) ]		string	appLanguage,
			[Path( PathSerializationMethod.Serialized ) ]		string	appName,
			[Body]												ObservedRoute body
		);

        /// <summary>
        /// Sends application inventory data to TeamServer
        /// </summary>
        /// 
        /// <param name="serverHostName">TS hostname.</param>
        /// <param name="serverPath">TS server path.</param>
        /// <param name="serverType">TS server type.</param>
        /// <param name="appLanguage">TS app language.</param>
        /// <param name="appName">TS app name.</param>
        /// 
        /// <param name="body">Body.</param>
        /// 
        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/inventory")]
        [AllowAnyStatusCode]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> ApplicationInventory(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body] ApplicationInventory body
        );

		/// <summary>
		/// Sends library usage data to TeamServer
		/// </summary>
		/// 
		/// <param name="serverHostName">TS hostname.</param>
		/// <param name="serverPath">TS server path.</param>
		/// <param name="serverType">TS server type.</param>
		/// <param name="appLanguage">TS app language.</param>
		/// <param name="appName">TS app name.</param>
		/// 
		/// <param name="body">Body.</param>
		/// 
		[Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/library-usage")]
		[AllowAnyStatusCode]
		Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> LibraryUsage(
			[Path( PathSerializationMethod.Serialized ) ]		string						serverHostName,
			[Path( PathSerializationMethod.Serialized ) ]		string						serverPath,
			[Path( PathSerializationMethod.Serialized ) ]		string						serverType,
			[Path( PathSerializationMethod.Serialized ) ]		string						appLanguage,
			[Path( PathSerializationMethod.Serialized ) ]		string						appName,
			[Body]												ObservedLibraryUsageReport 	body
		);

		/// <summary>
		/// Sends a heartbeat to TeamServer
		/// </summary>
		/// 
		/// <param name="serverHostName">TS hostname.</param>
		/// <param name="serverPath">TS server path.</param>
		/// <param name="serverType">TS server type.</param>
		/// <param name="appLanguage">TS app language.</param>
		/// <param name="appName">TS app name.</param>
		/// 
		[Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/heartbeat")]
		[AllowAnyStatusCode]
		Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> Heartbeat(
			[Path( PathSerializationMethod.Serialized ) ]		string	serverHostName,
			[Path( PathSerializationMethod.Serialized ) ]		string	serverPath,
			[Path( PathSerializationMethod.Serialized ) ]		string	serverType,
			[Path( PathSerializationMethod.Serialized ) ]		string	appLanguage,
			[Path( PathSerializationMethod.Serialized ) ]		string	appName
		);

		/// <summary>
		/// Sends the effective agent configuration to TeamServer
		/// </summary>
		/// 
		/// <param name="serverHostName">TS hostname.</param>
		/// <param name="serverPath">TS server path.</param>
		/// <param name="serverType">TS server type.</param>
		/// <param name="appLanguage">TS app language.</param>
		/// <param name="appName">TS app name.</param>
		/// 
		/// <param name="body">Body.</param>
		/// 
		[Put("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/effective-config")]
		[AllowAnyStatusCode]
		Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> EffectiveConfig(
			[Path( PathSerializationMethod.Serialized ) ]		string						serverHostName,
			[Path( PathSerializationMethod.Serialized ) ]		string						serverPath,
			[Path( PathSerializationMethod.Serialized ) ]		string						serverType,
			[Path( PathSerializationMethod.Serialized ) ]		string						appLanguage,
			[Path( PathSerializationMethod.Serialized ) ]		string						appName,
			[Body]												AgentEffectiveConfigReport 	body
		);

		#endregion
	}
}
