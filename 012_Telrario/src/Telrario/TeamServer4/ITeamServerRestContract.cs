using System.Net.Http;
using System.Threading.Tasks;
using Telrario.TeamServer.Clients.TeamServer.Models;

namespace Telrario.TeamServer4
{
    /// <summary>
    /// The agents/v1.0 REST calls of the older client. Path values arrive already base64url
    /// encoded; the caller reads the status of the returned response and disposes it.
    /// Written from its callers.
    /// </summary>
    public interface ITeamServerRestContract
    {
        Task<HttpResponseMessage> PostObservedRouteAsync(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, string appPath, string apiKey, string authorization, string userAgent, ObservedRoute body);
    }
}
