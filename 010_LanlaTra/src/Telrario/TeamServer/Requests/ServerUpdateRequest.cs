/*
 * Sends supplemental server data as JSON, passing the caller's model through unchanged. Unlike the
 * activity and startup requests, it never reads the reply body or touches the server's activity
 * timestamp. It completes synchronously and wraps the result in a finished task.
 */
namespace Telrario.TeamServer.Requests
{
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.ServerSupplementalData;
    using Telrario.TeamServer.Interfaces;
    using System.Net;
    using System.Threading.Tasks;

    public class ServerUpdateRequest : JsonTeamServerBaseRequest<ServerSupplementalData>
    {
        public override string ServicePath => "/Telrario/s/server/";

        public override bool RequiresPreflight => false;

        private readonly ServerSupplementalData _supplementalData;

        public ServerUpdateRequest(IRequestServerInfo server, ServerSupplementalData supplementalData)
            : base(server, null)
        {
            // The model is held by reference and returned as is from GetRequestModel.
            _supplementalData = supplementalData;
        }

        public override ServerSupplementalData GetRequestModel()
        {
            return _supplementalData;
        }

        /// <summary>
        /// Only 204 counts as success and authentication errors are flagged; every other code,
        /// including 200, leaves Status at its default.
        /// </summary>
        public override Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var responseObject = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    responseObject.Status = ResponseStatus.Success;
                    break;
            }

            // Applied after the switch, so an authentication code sets the status regardless of
            // the switch.
            if (Telrario.TeamServer.Utilities.HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                responseObject.Status = ResponseStatus.AuthenticationError;
            }

            // No await is needed because the content is never read.
            return Task.FromResult(responseObject);
        }
    }
}
