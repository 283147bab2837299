namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Utilities;

    /// <summary>
    /// Message for attempting to create an application with TeamServer
    /// </summary>
    public class AppCreateRequest : ITeamServerRequest
    {
        /// <summary>
        /// The application is identified by the base request rather than by this body, which
        /// carries only group, tags and metadata.
        /// </summary>
        private const string SERVICE_PATH = "/Telrario/api/ng/applications/create";

        /// <inheritdoc cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/>  
        public AppCreateRequest(IRequestServerInfo server, IRequestApplicationInfo application)
            : base(server, application) { }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVICE_PATH;
        }

        #region Prelimary Validation requests
        /// <summary>
        /// Not implemented, app creation has no preflight
        /// </summary>
        /// <param name="key">Not Implemented</param>
        /// <returns>Not Implemented</returns>
        /// <exception cref="NotImplementedException">Thrown if called</exception>
        public override object GetPreflightObject(int key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns false
        /// </summary>
        /// <returns>False, this is not a secured operation</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Returns request body with the app info for this app
        /// </summary>
        /// <returns>The application create message in JSON</returns>
        public override byte[] GetRequestBody()
        {
            // Empty tags are sent as null rather than as an empty string.
            AppCreateRequestJson createJson = new AppCreateRequestJson
            {
                Group = Application.Group,
                Tags = string.IsNullOrEmpty(Application.AppTags) ? null : Application.AppTags,
                Metadata = Application.Metadata
            };

            string requestBody = JsonUtil.SerializeObject(createJson);

            return Encoding.UTF8.GetBytes(requestBody);
        }

        /// <summary>
        /// Gets the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }

        /// <summary>
        /// Processes teh response from sending a message to create an app
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Processes teh response from sending a message to create an app
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            // Only a 200 reads the body; the caller gets the raw JSON in ResponseBody to parse.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // A 409 is reported as an archived application; unlike the activity request, this
                // class does not change Application.Status.
                tsResponse.Status = ResponseStatus.AppArchived;
            }
            else if (ITeamServerRequest.IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                // Codes not listed here keep the TeamServerResponse default status.
                tsResponse.Status = ResponseStatus.Failure;
            }
            return tsResponse;
        }
    }
}
