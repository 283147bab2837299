/*
 * Thin wrapper that passes every request to the reporting client and owns it for disposal. The
 * synchronous methods call Send; the task-returning ones await SendAsync, with or without a
 * cancellation token. Preflight queuing, pausing and deduplication all happen in the reporting
 * client.
 */
using Telrario.TeamServer4.Requests;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer4
{
  public class TeamServerCommunication : ITeamServerCommunication, IDisposable
  {
    private IReportingClient _reportingClient;
    private bool _disposed;

    public TeamServerCommunication(IReportingClient reportingClient)
    {
      _reportingClient = reportingClient;
    }

    /// <summary>
    /// Identical call to SendRequestAndWaitForResponse, except that the response is discarded. For
    /// preflight requests Send only queues and returns null.
    /// </summary>
    public void EnqueueRequest(TeamServerBaseRequest request)
    {
      _reportingClient.Send(request);
    }

    public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest request)
    {
      return _reportingClient.Send(request);
    }

    /// <summary>
    /// For requests with response!
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request)
    {
      return await _reportingClient.SendAsync(request);
    }

    public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
    {
      return await _reportingClient.SendAsync(request, connectionCancellationToken);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A second call does nothing; the reporting client is disposed once and the reference is
    /// cleared.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (_disposed) return;
      if (disposing && _reportingClient != null)
      {
        _reportingClient.Dispose();
        _reportingClient = null;
      }
      _disposed = true;
    }
  }
}
