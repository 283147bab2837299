/*
 * Declares a RestEase interface that posts observed routes and application inventory to the
 * server, plus a factory that creates client instances and exposes an update event. RestEase
 * generates the implementation: both POST methods fill six path segments from their arguments and
 * serialize the body.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using Telrario.TeamServer4.Clients.TeamServer.Models;
using RestEase;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public delegate void TeamServerClientUpdated(object sender, EventArgs e);

    public interface ITeamServerClient
    {
        /// <summary>
        /// Header properties are set on the client instance and then added to each request it
        /// makes.
        /// </summary>
        [Header("User-Agent")]
        string UserAgent { get; set; }

        [Header("API-Key")]
        string ApiKey { get; set; }

        [Header("Authorization")]
        string Authorization { get; set; }


        /// <summary>
        /// AllowAnyStatusCode stops RestEase throwing on non-success statuses, so callers receive
        /// the HttpResponseMessage and must check StatusCode themselves.
        /// </summary>
        [Post("agents/v1.0/routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/{appPath}/observed")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> RouteObserved(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Path(PathSerializationMethod.Serialized)] string appPath,
            [Body] ObservedRoute body
        );

        /// <summary>
        /// Uses the same six path segments as RouteObserved; only the applications prefix, the
        /// inventory suffix and the body type differ.
        /// </summary>
        [Post("agents/v1.0/applications/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/{appPath}/inventory")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> ApplicationInventory(
            [Path(PathSerializationMethod.Serialized)] string serverHostName,
            [Path(PathSerializationMethod.Serialized)] string serverPath,
            [Path(PathSerializationMethod.Serialized)] string serverType,
            [Path(PathSerializationMethod.Serialized)] string appLanguage,
            [Path(PathSerializationMethod.Serialized)] string appName,
            [Path(PathSerializationMethod.Serialized)] string appPath,
            [Body] ApplicationInventory body
        );
    }

    public interface ITeamServerClientFactory
    {
        event TeamServerClientUpdated TeamServerClientUpdated;
        ITeamServerClient Create();
    }
}
