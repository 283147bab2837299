/*
 * Contract for sending team server requests either blocking or asynchronously, optionally with a
 * caller's cancellation token; implementations are disposable and report through IsValid whether
 * they can be used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Http
{
    public interface IHttpClientWrap : IDisposable
    {
        bool IsValid();

        TeamServerResponse Send(TeamServerBaseRequest request);

        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request);

        Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken);
    }
}
