/*
 * Declares a RestEase HTTP client for agent calls to TeamServer, with three header properties and
 * five endpoints. Each endpoint builds its URL under agents/v1.0 from the same five path segments:
 * server host name, server path, server type, application language and application name. Four
 * calls use POST and one uses PUT, and every call except Heartbeat sends a body. Every endpoint
 * carries AllowAnyStatusCode, so a non-success HTTP status comes back inside
 * RestEaseTeamServerResponse instead of raising an ApiException, and callers must inspect the
 * status themselves.
 */
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer.Models;
using Telrario.TeamServer.RestEase;
using Telrario.TeamServer.ResponseProcessor;
using RestEase;
using Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig;
using System;

namespace Telrario.TeamServer.Clients.TeamServer
{
    public interface ITeamServerClient : IDisposable
    {
        #region Headers
        /// <summary>
        /// RestEase sends this property's value as the User-Agent header on every request declared
        /// here.
        /// </summary>
        [Header("User-Agent")]
        string UserAgent { get; set; }

        /// <summary>
        /// The API key header is attached to every endpoint below, together with Authorization.
        /// </summary>
        [Header("API-Key")]
        string ApiKey { get; set; }

        /// <summary>
        /// The value is sent exactly as set, so any scheme prefix must already be part of the
        /// string.
        /// </summary>
        [Header("Authorization")]
        string Authorization { get; set; }
        #endregion

        #region Route/Scan APIs
        /// <summary>
        /// Serialized mode passes each path segment through RestEase's configured path parameter
        /// serializer instead of a plain ToString, and the ObservedRoute instance becomes the
        /// request body.
        /// </summary>
        [Post("agents/v1.0/routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/observed")]
        [AllowAnyStatusCode]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> RouteObserved(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body] ObservedRoute body
        );
        #endregion

        #region Telemetry APIs
        /// <summary>
        /// Posts the application inventory under the applications path ending in inventory.
        /// </summary>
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
        /// Posts the library usage report with the same five path segments and an
        /// ObservedLibraryUsageReport body.
        /// </summary>
        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/library-usage")]
        [AllowAnyStatusCode]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> LibraryUsage(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body] ObservedLibraryUsageReport body
        );
        #endregion

        #region Miscellaneous APIs
        /// <summary>
        /// The only call without a body; the five path segments alone identify the application.
        /// </summary>
        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/heartbeat")]
        [AllowAnyStatusCode]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> Heartbeat(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName
        );

        /// <summary>
        /// The only call that uses PUT rather than POST, sending an AgentEffectiveConfigReport
        /// body.
        /// </summary>
        [Put("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/effective-config")]
        [AllowAnyStatusCode]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> EffectiveConfig(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body] AgentEffectiveConfigReport body
        );
        #endregion
    }
}
