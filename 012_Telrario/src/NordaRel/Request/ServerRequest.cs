namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.CommonConfig;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;

    /// <summary>
    /// Request for sending the initial server report to TeamServer
    /// </summary>
    public class ServerRequest : ITeamServerRequest
    {
        /// <summary>
        /// The path of the service to which this request is sent
        /// </summary>
        public const string SERVER_PATH = "/Telrario/api/ng/servers/";

        /// <summary>
        /// The version, environment and tags are captured once at construction, so later config
        /// changes are not picked up.
        /// </summary>
        private readonly string _version;
        private readonly ServerEnvironment? _environment;
        private readonly string _serverTags;


        /// <summary>
        /// Main constructor for a server request
        /// </summary>
        /// <param name="serverInfo"><see cref="ITeamServerRequest.ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/></param>
        public ServerRequest(IRequestServerInfo serverInfo, Config config): 
            base(serverInfo, null)
        {
            
            _version = VersionUtil.CurrentVersion.ToString();

            _serverTags = config.GetStringValue("server.tags", null);

            // A NONE environment is sent as null instead of being sent as a value.
            ServerEnvironment env = ConfigUtil.ParseServerEnvironment(config.GetStringValue("server.environment", null));

            if (env == ServerEnvironment.NONE)
            {
                _environment = null;
            }
            else
            {
                _environment = env;
            }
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
        /// Returns false
        /// </summary>
        /// <returns>False, this request has no preflight</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }

        /// <summary>
        /// Returns request body for this request
        /// </summary>
        /// <returns>The JSON serialized string converted into bytes</returns>
        public override byte[] GetRequestBody()
        {
            AgentStartupRequest jsonMessage = new AgentStartupRequest
            {
                Version = _version,
                Environment = _environment,
                Tags = _serverTags
            };
            // The environment and tags settings pulled from config can legitimately
            // be null, because not all agents have them specified
            Logging.LogInfo($"Sending server startup with environment = {jsonMessage.Environment}, version = {jsonMessage.Version}, tags = {jsonMessage.Tags}");

            string requestBody = JsonUtil.SerializeObject(jsonMessage);

            return Encoding.UTF8.GetBytes(requestBody);
        }

        /// <summary>
        /// Accepts the result from sending the server startup message to TeamServer
        /// </summary>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                // A successful startup also counts as server activity, which resets the duration
                // the activity request reports.
                Server.ServerActivityLastUpdate = DateTime.Now;
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Logging.LogInfo("Received Server Config from TeamServer for " + Server.ServerName + " - '" + Server.ServerPath + "' ");
                // The full server configuration is only written to the debug log.
                Logging.DebugLog(LoggingLevel.Debug, "Server data: " + responseBody);
                tsResponse.ResponseBody = responseBody;

                // A malformed body is not caught here, so a deserialization exception propagates
                // from this method.
                var serverFeatureConfig = JsonUtil.DeserializeObject<ServerFeatureConfig>(tsResponse.ResponseBody);
                // The parsed feature configuration is handed to the caller through TsObject.
                tsResponse.TsObject = serverFeatureConfig;
            }
            return tsResponse;
        }
    }
}
