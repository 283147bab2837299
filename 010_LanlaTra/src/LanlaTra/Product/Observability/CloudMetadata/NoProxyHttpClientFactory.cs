/*
 * Creates a new HTTP client for each call with a handler that bypasses any proxy, and returns it
 * in an HttpClientWrap; the Azure retriever disposes it after each request.
 */
using System.Net.Http;
using LanlaTra.Observability.CloudMetadata;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Observability.CloudMetadata
{
    public class NoProxyHttpClientFactory : INoProxyHttpClientFactory
    {
        public IHttpClientWrap CreateHttpClient()
        {
            var handler = new HttpClientHandler { UseProxy = false };
            var client = new HttpClient(handler);
            return new HttpClientWrap(client);
        }
    }
}
