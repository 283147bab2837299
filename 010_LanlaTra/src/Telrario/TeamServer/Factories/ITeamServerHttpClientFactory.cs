using System.Net.Http;

namespace Telrario.TeamServer.Factories
{
    /// <summary>
    /// Responsible for creating HttpClient instances.
    /// </summary>
    public interface ITeamServerHttpClientFactory
    {
        /// <summary>
        /// Each call builds an HttpClient, owned by whoever receives it.
        /// </summary>
        HttpClient CreateHttpClient();
    }
}
