/*
 * Declares a disposable wrapper that exposes only SendAsync, taking a request and a cancellation
 * token, as System.Net.Http.HttpClient does.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Utilities
{
    public interface IHttpClientWrap : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    }
}
