using LanlaTra.Utilities;

namespace LanlaTra.Observability.CloudMetadata
{
    public interface INoProxyHttpClientFactory
    {
        IHttpClientWrap CreateHttpClient();
    }
}
