using System.Net;

namespace Telrario.TeamServer.Http
{
    public interface IHttpClientHandlerProxyFactory
    {
        /// <summary>
        /// Returning false leaves the HttpClientHandler's default proxy settings untouched.
        /// </summary>
        bool TryCreate(out WebProxy webProxy);
    }
}
