using System.Net;

namespace Telrario.TeamServer.Factories
{
    /// <summary>
    /// A type that abstracts the logic required when building a WebProxy instance that can be used when
    /// building HttpMessageHandler instances.
    /// </summary>
    public interface IHttpClientHandlerProxyFactory
    {
        /// <summary>
        /// On false, ignore webProxy and build the handler without a proxy.
        /// </summary>
        bool TryCreate(out WebProxy webProxy);
    }
}
