/*
 * Sends supplemental server data as a JSON body using the base class's default PUT verb, without
 * preflight. Only 204 No Content is marked as success.
 */
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;

namespace NordaRel.Requests
{
    public class ServerUpdateRequest : JsonTeamServerBaseRequest<ServerSupplementalData>
    {
        /// <summary>
        /// The caller's object is kept by reference and serialized as it is when the body is built.
        /// </summary>
        private readonly ServerSupplementalData _supplementalData;

        public override string ServicePath => "/Telrario/s/server/";
        public override bool RequiresPreflight => false;

        public ServerUpdateRequest(IRequestServerInfo server, ServerSupplementalData supplementalData) : base(server, null)
        {
            _supplementalData = supplementalData;
        }

        public override ServerSupplementalData GetRequestModel()
        {
            return _supplementalData;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // No other status is classified, including authentication errors.
            if (HttpStatusCode.NoContent == response.StatusCode)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // This only wraps the synchronous result.
            return await Task.FromResult(ProcessHttpResponse(response));
        }
    }
}
