using LanlaTra.Utilities;
using Telrario.TeamServer.Http;

namespace LanlaTra.Observability.CloudMetadata
{
    public interface INoProxyHttpClientFactory
    {
        IHttpClientWrap CreateHttpClient();
    }
}
