/*
 * Forwards HTTP sends to a supplied HttpClient behind the IHttpClientWrap interface. Disposing the
 * wrapper also disposes that client.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Utilities
{
    public class HttpClientWrap : IHttpClientWrap, IDisposable
    {
        private readonly HttpClient _httpClient;

        public HttpClientWrap(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return _httpClient.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Disposes the injected client as well, so any other code holding that client can no
        /// longer send with it.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
