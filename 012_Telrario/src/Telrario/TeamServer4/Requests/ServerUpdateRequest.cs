/*
 * Sends supplemental server data to the server and treats only a 204 reply as success. No body is
 * read and no authentication case is distinguished, so every other code leaves Status as
 * constructed.
 */
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class ServerUpdateRequest : JsonTeamServerBaseRequest<ServerSupplementalData>
    {
        private readonly ServerSupplementalData _supplementalData;

        public ServerUpdateRequest(IRequestServerInfo server, ServerSupplementalData supplementalData)
            : base(server, null)
        {
            _supplementalData = supplementalData;
        }

        public override string ServicePath => "/Telrario/s/server/";

        public override bool RequiresPreflight => false;

        public override ServerSupplementalData GetRequestModel()
        {
            return _supplementalData;
        }
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Compares the numeric code, which is the same test as HttpStatusCode.NoContent.
            if (204 == (int)response.StatusCode)
            {
                // success
                result.Status = ResponseStatus.Success;
            }

            return result;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // Wraps the synchronous mapping in a completed task.
            return await Task.FromResult(ProcessHttpResponse(response));
        }
    }
}
