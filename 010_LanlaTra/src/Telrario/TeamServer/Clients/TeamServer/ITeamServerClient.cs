/*
 * Declares, for the RestEase library, the agent's five HTTP calls to the team server. All five sit
 * under agents/v1.0 and are addressed by the same five path segments: server host, server path,
 * server type, app language and app name. The three header properties are set on a client instance
 * and read again on each call, so a later change applies to later requests. Four calls send a JSON
 * model body; Heartbeat sends none, and EffectiveConfig uses PUT where the others POST. Every call
 * returns a RestEaseTeamServerResponse wrapping a TeamServerBaseResponse instead of throwing on an
 * error status.
 */
using System.Net.Http;
using RestEase;
using Telrario.TeamServer.ResponseProcessor;
using Telrario.TeamServer.Clients.TeamServer.Models;
using Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig;
using Telrario.TeamServer.RestEase;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Clients.TeamServer
{
    /// <summary>
    /// With this attribute RestEase does not throw on non-success status codes, so callers must
    /// inspect the returned response to detect failures such as 401 or 500.
    /// </summary>
    [AllowAnyStatusCode]
    public interface ITeamServerClient
    {
        /// <summary>
        /// Each header property is attached to every request made through this interface; the
        /// generated implementation reads its current value at each call.
        /// </summary>
        [Header("User-Agent")]
        string UserAgent { get; set; }

        [Header("API-Key")]
        string ApiKey { get; set; }

        [Header("Authorization")]
        string Authorization { get; set; }

        /// <summary>
        /// Serialized path parameters go through the requester's path serializer and are
        /// URL-encoded, so a serverPath such as /shop stays one segment as %2Fshop.
        /// </summary>
        [Post("agents/v1.0/routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/observed")]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> RouteObserved(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body(BodySerializationMethod.Serialized)] ObservedRoute body);

        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/inventory")]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> ApplicationInventory(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body(BodySerializationMethod.Serialized)] ApplicationInventory body);

        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/library-usage")]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> LibraryUsage(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body(BodySerializationMethod.Serialized)] ObservedLibraryUsageReport body);

        /// <summary>
        /// Heartbeat is the only call without a body; its path segments alone identify the
        /// application.
        /// </summary>
        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/heartbeat")]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> Heartbeat(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName);

        /// <summary>
        /// The only PUT: the effective-config report goes to the same application path prefix as
        /// the POST calls.
        /// </summary>
        [Put("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/effective-config")]
        Task<RestEaseTeamServerResponse<TeamServerBaseResponse>> EffectiveConfig(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Body(BodySerializationMethod.Serialized)] AgentEffectiveConfigReport body);
    }
}
