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
            _supplementalData = supplementalData;
        }

        public override ServerSupplementalData GetRequestModel()
        {
            return _supplementalData;
        }

        /// <summary>
        /// Only 204 is recognised; every other code, including 200 and authentication errors,
        /// leaves Status at its default.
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

            // The result is discarded, so authentication errors are not reported as
            // AuthenticationError here.
            _ = Telrario.TeamServer.Utilities.HttpResponseHelper.IsAuthenticationError(response.StatusCode);

            return Task.FromResult(responseObject);
        }
    }
}
