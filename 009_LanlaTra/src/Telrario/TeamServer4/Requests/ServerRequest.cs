/*
 * Sends the sensor's startup message to TeamServer and receives the server feature configuration
 * in return. The constructor captures the running version, the "server.tags" setting and the
 * "server.environment" setting. GetRequestModel packs these into an AgentStartupRequest and logs
 * them. On 200 OK the handler records the activity time, reads the body and deserializes it into a
 * ServerFeatureConfig stored in TsObject. A 408 asks for a retry, and authentication errors are
 * flagged.
 */
using System.Net;
using System.Threading.Tasks;

using DalteNo.Configurations;
using DalteNo.Http;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// Used for getting the server features from the TeamServer
    /// </summary>
    public class ServerRequest : JsonTeamServerBaseRequest<AgentStartupRequest>
    {
        //--- Private data members ---------------------------------
        private readonly string version;
        /// <summary>
        /// Nullable so that an unset environment is sent as null rather than as None.
        /// </summary>
        private readonly ServerEnvironment? environment;
        private readonly string tags;

        //--- Public Methods ----------------------
        #region Public Methods

        //--- Constructors --------------------------------

        /// <summary>
        /// Gets the servers service path.
        /// </summary>
        public override string ServicePath { get { return "/Telrario/api/ng/servers/"; } }

        public override bool RequiresPreflight { get { return false; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerRequest"/> class.
        /// </summary>
        /// <param name="serverInfo">The server information.</param>
        /// <param name="config">The configuration object controlling the Sensor</param>
        public ServerRequest(IRequestServerInfo serverInfo, IConfiguration config) : base(serverInfo, null)
        {
            this.version = VersionUtil.CurrentVersion.ToString();
            this.tags = config.GetStringValue("server.tags");

            var environment = config.GetServerEnvironmentValue("server.environment");
            // ServerEnvironment.None maps to null; any other value is kept exactly as read from
            // configuration.
            if (environment == ServerEnvironment.None)
            {
                this.environment = null;
            }
            else
            {
                this.environment = environment;
            }
        }

        public override AgentStartupRequest GetRequestModel()
        {
            var request = new AgentStartupRequest
            {
                Version = version,
                Environment = environment,
                Tags = tags,
            };

            Logging.LogInfo(() => $"Sending server startup with environment = {request.Environment}, version = {request.Version}, tags = {request.Tags}");

            return request;
        }

        #endregion // public methods

        #region Overriders

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Synchronous callers block on the async handler.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public async override Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            switch (response.StatusCode)
            {
                // RequestTimeout is the only code mapped to RetryNeeded.
                case HttpStatusCode.RequestTimeout:
                    // timeout which gets retried in TelrarioSensor
                    tsResponse.Status = ResponseStatus.RetryNeeded;
                    break;

                case HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;

                    // Moves the same last-update timestamp that ServerActivityRequest measures
                    // from, so a successful startup restarts that elapsed count.
                    Server.ServerActivityLastUpdate = System.DateTime.Now;

                    // The body is read and kept in ResponseBody first; the ServerFeatureConfig in
                    // TsObject is deserialized from that same string, so both hold the same
                    // content.
                    tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logging.LogInfo(() => $"Received Server Config from TeamServer for {Server.ServerName} - '{Server.ServerPath}' ");
                    tsResponse.TsObject = JsonUtil.DeserializeObject<ServerFeatureConfig>(tsResponse.ResponseBody);
                    break;
                default:
                    // Other non-OK codes that are not authentication errors leave the constructed
                    // Status as it was.
                    if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
                    {
                        tsResponse.Status = ResponseStatus.AuthenticationError;
                    }

                    break;
            }

            return tsResponse;
        }

        #endregion Overriders
    }
}
