using System.Net.Http;
using LanlaTra.Utilities;

namespace LanlaTra.Observability.CloudMetadata
{
    public class NoProxyHttpClientFactory : INoProxyHttpClientFactory
    {
        public IHttpClientWrap CreateHttpClient()
        {
            return new HttpClientWrap(new HttpClient(
                new HttpClientHandler
                {
                    UseProxy = false,
                }));
        }
    }
} 
