namespace NordaRel.Request
{
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;

    /// <summary>
    /// Sends supplemental data for a server back to Teamserver
    /// </summary>
    public class ServerUpdateRequest : ITeamServerRequest
    {
        /// <summary>
        /// The endpoint for server updates 
        /// </summary>
        private const string SERVER_ENDPOINT = "/Telrario/s/server/";

        /// <summary>
        /// The JSON content type for the request body
        /// </summary>
        private const string JSON_CONTENT_TYPE = "text/json";

        /// <summary>
        /// The data being sent to the server
        /// </summary>
        private readonly ServerSupplementalData _supplementalData;

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="server"><see cref="ITeamServerRequest.ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/></param>
        public ServerUpdateRequest(IRequestServerInfo server, ServerSupplementalData supplementalData)
            : base(server, null)
        {
            // Serialized only when the body is requested, so changes to the object before then are
            // included.
            _supplementalData = supplementalData;
        }

        /// <summary>
        /// Gets the request body
        /// </summary>
        /// <returns>The request body in bytes</returns>
        public override byte[] GetRequestBody()
        {
            return Encoding.UTF8.GetBytes(JsonUtil.SerializeObject(_supplementalData));
        }

        /// <summary>
        /// Gets the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return JSON_CONTENT_TYPE;
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVER_ENDPOINT;
        }

        /// <summary>
        /// Not implemented, server updates have no preflight
        /// </summary>
        /// <param name="key">Not Implemented</param>
        /// <returns>Not Implemented</returns>
        /// <exception cref="NotImplementedException">Thrown if called</exception>
        public override object GetPreflightObject(int key)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns false
        /// </summary>
        /// <returns>False, this is not a secured operation</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }

        /// <summary>
        /// Accepts the result from sending the server supplemental data to TeamServer
        /// </summary>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);
            // Only a 204 counts as success; any other code, even a 200, keeps the default status.
            if (System.Net.HttpStatusCode.NoContent == response.StatusCode)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        /// <summary>
        /// Accepts the result from sending the server supplemental data to TeamServer
        /// </summary>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            return await System.Threading.Tasks.Task.FromResult<TeamServerResponse>(ProcessHttpResponse(response));
        }
    }
}
