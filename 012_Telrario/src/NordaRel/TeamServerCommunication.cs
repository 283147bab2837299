using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.CommonConfig;
using NordaRel.Http;
using NordaRel.Requests;
using Telrario.TeamServer.Logs;

namespace NordaRel
{
    /// <summary>
    /// Sends requests straight to TeamServer over a <see cref="SystemNetHttpClient"/> (no preflight
    /// queue) and reports each outcome to the connection status.
    /// </summary>
    public class TeamServerCommunication : ITeamServerCommunication
    {
        private readonly IHttpClient _httpClient;
        private readonly ITeamServerConnectionStatus _connectionStatus;
        private bool _disposed;

        public TeamServerCommunication(ITeamServerRequestLog requestLog, ITeamServerConnectionStatus connectionStatus, IConfig config, string agentLanguage)
        {
            _connectionStatus = connectionStatus;
            _httpClient = new SystemNetHttpClient(config, requestLog, agentLanguage);
        }

        /// <summary>
        /// Starts the send and does not wait for it; the outcome only reaches the connection status.
        /// </summary>
        public void EnqueueRequest(TeamServerBaseRequest request)
        {
            SendRequest(request);
        }

        public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest)
        {
            return SendRequest(teamServerRequest).GetAwaiter().GetResult();
        }

        public Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest)
        {
            return SendRequest(teamServerRequest, CancellationToken.None);
        }

        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, CancellationToken connectionCancellationToken)
        {
            TeamServerResponse response;
            try
            {
                response = await _httpClient.SendAsync(teamServerRequest, connectionCancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _connectionStatus.RequestError(e.Message);
                return new TeamServerResponse();
            }

            if (response.Status == ResponseStatus.Success)
            {
                _connectionStatus.TeamServerConnected();
            }
            else if (response.Status == ResponseStatus.AuthenticationError || TeamServerBaseRequest.IsAuthenticationError(response.ResponseCode))
            {
                _connectionStatus.TeamServerDisconnected(response.Message, (int)response.ResponseCode);
            }
            else
            {
                _connectionStatus.RequestError($"{teamServerRequest.ServicePath}: {(int)response.ResponseCode} {response.Message}");
            }
            return response;
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _httpClient.Dispose();
            }
        }
    }
}
