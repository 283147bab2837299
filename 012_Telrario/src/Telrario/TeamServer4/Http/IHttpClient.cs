/*
 * Declares a proxy factory using the try pattern and a disposable HTTP client that checks its
 * validity and sends server requests synchronously or asynchronously.
 */
using Telrario.TeamServer4.Requests;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Http
{
    public interface IHttpClientHandlerProxyFactory
    {
        bool TryCreate(out WebProxy webProxy);
    }

    public interface IHttpClient : IDisposable
    {
        bool IsValid();
        TeamServerResponse Send(TeamServerBaseRequest request);
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);
        /// <summary>
        /// This overload adds a token so the caller can cancel the connection.
        /// </summary>
        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken);
    }
}
