namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;

    /// <summary>
    /// Used to update the time of last activity for the server with the server
    /// </summary>
    public class ServerActivityRequest : ITeamServerRequest
    {
        /// <summary>
        /// The path for the service that responds to messages for server activity
        /// </summary>
        public const string SERVER_PATH = "/Telrario/api/ng/activity/server";

        /// <summary>
        /// The Server activity Object
        /// </summary>
        private ServerActivityDTM _serverActivity;

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="server"><inheritdoc cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/></param>
        /// <param name="serverActivity">Object containing activity data to be sent to TeamServer</param>
        public ServerActivityRequest(IRequestServerInfo server, ServerActivityDTM serverActivity) :
            base(server, null)
        {
            // The duration is fixed when the request is built, so a delay before sending is not
            // reflected in it.
            _serverActivity = serverActivity;
            // Example: a last update at 10:00:00 and construction at 10:05:00 gives 300000 ms.
            _serverActivity.MillisecondsSinceLastUpdate = (long) ((DateTime.Now - server.ServerActivityLastUpdate).TotalMilliseconds);
        }

        /// <summary>
        /// Not implemented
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

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVER_PATH;
        }

        /// <summary>
        /// Returns the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }

        /// <summary>
        /// Gets the request body
        /// </summary>
        /// <returns>the request body of the server activity</returns>
        public override byte[] GetRequestBody()
        {
            // A null activity sends an empty JSON object, but the constructor already dereferences
            // it, so null cannot reach this point.
            string requestBody = _serverActivity == null ? "{}" : JsonUtil.SerializeObject(_serverActivity);
            return Encoding.UTF8.GetBytes(requestBody);
        }

        /// <inheritdoc/>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            // Authentication errors are checked first so they never fall into the default failure
            // case.
            if (IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
                return tsResponse;
            }

            switch(response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    // Only a 200 refreshes the server's last-update time; a 304 succeeds without
                    // moving it.
                    Server.ServerActivityLastUpdate = DateTime.Now;
                    tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case System.Net.HttpStatusCode.NotModified:
                    tsResponse.Status = ResponseStatus.Success;
                    break;
                case System.Net.HttpStatusCode.BadRequest:
                // These cases are listed for clarity only; every unlisted code also ends in
                // Failure.
                case System.Net.HttpStatusCode.RequestTimeout:
                case System.Net.HttpStatusCode.InternalServerError:
                default:
                    tsResponse.Status = ResponseStatus.Failure;
                    break;
            }

            return tsResponse;
        }

        /// <inheritdoc/>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }
    }
}
