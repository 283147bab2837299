using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using NordaRel.Requests;
using Telrario.TeamServer.Logs;

namespace NordaRel
{
    /// <summary>
    /// Answers every request in-process, so nothing leaves the process: the server startup gets the
    /// default server features, the application create an accepted application with default
    /// settings, every other request an empty success.
    /// </summary>
    public class FakeTeamServerClient : ITeamServerCommunication
    {
        private readonly ITeamServerRequestLog _requestLog;

        /// <param name="requestLog">Where each answered request is noted; may be null.</param>
        public FakeTeamServerClient(ITeamServerRequestLog requestLog)
        {
            _requestLog = requestLog;
        }

        public void EnqueueRequest(TeamServerBaseRequest request)
        {
            Answer(request);
        }

        public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest)
        {
            return Answer(teamServerRequest);
        }

        public Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest)
        {
            return Task.FromResult(Answer(teamServerRequest));
        }

        public Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, CancellationToken connectionCancellationToken)
        {
            return Task.FromResult(Answer(teamServerRequest));
        }

        public void Dispose()
        {
        }

        private TeamServerResponse Answer(TeamServerBaseRequest request)
        {
            var response = new TeamServerResponse
            {
                Status = ResponseStatus.Success,
                ResponseCode = HttpStatusCode.OK,
                ResponseBody = string.Empty
            };
            switch (request)
            {
                case ServerRequest _:
                    var serverFeatureConfig = ServerFeatureConfig.GetDefaultSettings();
                    response.ResponseBody = JsonUtil.SerializeObject(serverFeatureConfig);
                    response.TsObject = serverFeatureConfig;
                    break;
                case AppCreateRequest _:
                    response.ResponseBody = JsonUtil.SerializeObject(new AppCreateResponse { Success = true, Settings = new AppCreationSettings() });
                    break;
            }
            _requestLog?.LogExpectedResponse($"Answered {request.ServicePath} without a server.");
            return response;
        }
    }
}
