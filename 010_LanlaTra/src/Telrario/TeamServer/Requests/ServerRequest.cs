/*
 * Announces this server's startup and fetches its feature configuration. The constructor reads the
 * version, tags and environment once. GetRequestModel packs them into an AgentStartupRequest on
 * each call and logs them. On a 200 reply, ProcessHttpResponse records the activity time and keeps
 * the raw body. It also stores the body deserialized as a ServerFeatureConfig in TsObject. A 408
 * asks for a retry, other codes fail, and authentication codes override whatever status the switch
 * chose.
 */
namespace Telrario.TeamServer.Requests
{
    using DalteNo;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.ServerStartup;
    using DalteNo.Utilities;
    using Telrario.TeamServer.Interfaces;
    using Telrario.TeamServer.Utilities;

    using System;
    using System.Net;
    using System.Threading.Tasks;

    using NLog;

    /// <summary>
    /// Make a request for a server's configuration.
    /// </summary>
    public class ServerRequest : JsonTeamServerBaseRequest<AgentStartupRequest>
    {
        private readonly string _version;
        private readonly ServerEnvironment? _environment;
        private readonly string _serverTags;

        public override string ServicePath
        {
            get { return "/Telrario/api/ng/servers/"; }
        }

        public override bool RequiresPreflight => false;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ServerRequest));

        public ServerRequest(IRequestServerInfo serverInfo, IConfiguration config)
            : base(serverInfo, null)
        {
            // The version of the running code is captured as text when the request is built.
            _version = VersionUtil.CurrentVersion.ToString();
            _serverTags = config.GetStringValue("server.tags");
            var environment = config.GetServerEnvironmentValue("server.environment");
            // A DEFAULT environment leaves _environment null, so the startup message carries no
            // environment value.
            if (environment != ServerEnvironment.DEFAULT)
            {
                _environment = environment;
            }
        }

        public override AgentStartupRequest GetRequestModel()
        {
            var serverBody = new AgentStartupRequest
            {
                Version = _version,
                Environment = _environment,
                Tags = _serverTags
            };
            // The lambda defers building the message until the logger decides to write at Info
            // level.
            Logger.Info(() => $"Sending server startup with environment = {serverBody.Environment}, version = {serverBody.Version}, tags = {serverBody.Tags}");
            return serverBody;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var responseObject = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    responseObject.Status = ResponseStatus.Success;

                    if (Server != null)
                    {
                        // Same bookkeeping as the activity request: a successful startup counts as
                        // server activity for the next elapsed-time calculation.
                        Server.ServerActivityLastUpdate = DateTime.Now;
                    }

                    var serverConfigJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.Info(() => $"Received Server Config from Telrario for {Server?.ServerName} - '{Server?.ServerPath}' ");
                    Logger.Trace(() => $"Server data: {serverConfigJson}");
                    responseObject.ResponseBody = serverConfigJson;

                    // Deserialized from the stored body so callers can read the typed config from
                    // TsObject without parsing again.
                    var tsServer = JsonUtil.DeserializeObject<ServerFeatureConfig>(responseObject.ResponseBody);
                    responseObject.TsObject = tsServer;

                    break;
                case HttpStatusCode.RequestTimeout:
                    // Only 408 maps to RetryNeeded; other non-200 codes fall to Failure below.
                    responseObject.Status = ResponseStatus.RetryNeeded;
                    break;
                default:
                    responseObject.Status = ResponseStatus.Failure;
                    break;
            }

            // Runs after the switch, so an authentication code replaces the Failure set by the
            // default case.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                responseObject.Status = ResponseStatus.AuthenticationError;
            }

            return responseObject;
        }

        // JIT precompilation to reduce startup times on .NET Core
        [PreJit]
        public static void PreJit()
        {
            // Round-trips a default instance through JsonUtil only to exercise that type's
            // serialization path; the result is discarded.
            var obj = new ServerFeatureConfig();
            var serialized = JsonUtil.SerializeObject(obj);
            _ = JsonUtil.DeserializeObject<ServerFeatureConfig>(serialized);

        }
    }
}
