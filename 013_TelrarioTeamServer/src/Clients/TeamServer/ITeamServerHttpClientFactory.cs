using System;
using System.Net.Http;

namespace Telrario.TeamServer.Clients.TeamServer
{
    /// <summary>
    /// Event fired when certain configuration property values are updated
    /// </summary>
    public delegate void HttpClientUpdated(object sender, EventArgs e);

    /// <summary>
    /// Each call returns a new client; subscribers should create a fresh one when HttpClientUpdated
    /// fires, since existing clients keep their old handler settings.
    /// </summary>
    public interface ITeamServerHttpClientFactory
    {
        /// <summary>
        /// Creates new HTTP client for team server
        /// </summary>
        /// <returns>HTTP client</returns>
        HttpClient CreateHttpClient();

        /// <summary>
        /// Fired when HTTP client configuration properties are updated
        /// </summary>
        event HttpClientUpdated HttpClientUpdated;
    }
}
