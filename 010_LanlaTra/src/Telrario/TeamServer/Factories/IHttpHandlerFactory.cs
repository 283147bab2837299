using System.Net.Http;

namespace Telrario.TeamServer.Factories
{
    /// <summary>
    /// Responsible for creating new HttpMessageHandler instances.
    /// </summary>
    public interface IHttpHandlerFactory
    {
        /// <summary>
        /// Each call builds a new handler, owned by whoever receives it.
        /// </summary>
        HttpMessageHandler Create();
    }
}
