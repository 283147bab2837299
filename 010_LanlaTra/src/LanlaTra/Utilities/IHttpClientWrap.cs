using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// The main purpose of this wrapper is to mock the <see cref="HttpClient"/> class for testing purposes.
    /// </summary>
    public interface IHttpClientWrap : IDisposable
    {
        /// <summary>
        /// Same contract as HttpClient.SendAsync, so tests can replace the real client.
        /// </summary>
        Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken
        );
    }
}
