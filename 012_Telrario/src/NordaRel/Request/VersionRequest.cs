namespace NordaRel.Request
{
    using System.Net.Http;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;

    /// <summary>
    /// A message for checking for a newer agent version
    /// </summary>
    public class VersionRequest : ITeamServerRequest
    {

        /// <summary>
        /// The path for this service
        /// </summary>
        private const string SERVICE_PATH = "/Telrario/s/api/dotnet/newer/";

        /// <summary>
        /// The GET verb as a string
        /// </summary>
        private const string GET_VERB = "GET";

        /// <summary>
        /// The version
        /// </summary>
        private string _version;

        /// <summary>
        /// Main constructor for the newer version class
        /// </summary>
        public VersionRequest(string version)
            : base(null, null)
        {
            // Used as-is in the URL path, with no encoding applied.
            _version = version;
        }

        /// <summary>
        /// Gets the HTTP Verb to use when sending this request (GET or PUT as a string)
        /// </summary>
        /// <returns>GET</returns>
        public override string GetHttpVerb()
        {
            return GET_VERB;
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            // Example: a version of 1.2.3 gives /Telrario/s/api/dotnet/newer/1.2.3.
            return SERVICE_PATH + _version;
        }

        /// <summary>
        /// Not implemented, there is no need to check for preflight when making this request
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
        /// <returns>False, this request has no preflight</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }

        /// <summary>
        /// Accepts the result from sending a "latestAgent" message to TeamServer
        /// </summary>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Accepts the result from sending a "latestAgent" message to TeamServer
        /// </summary>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case System.Net.HttpStatusCode.NotModified:
                // Both codes mean there is nothing to download, so they are reported as success
                // with no body.
                case System.Net.HttpStatusCode.NotFound:
                    // NotModified = no new version found, NotFound = old-version URL used
                    tsResponse.Status = ResponseStatus.Success;
                    break;
            }
            return tsResponse;
        }
    }
}
