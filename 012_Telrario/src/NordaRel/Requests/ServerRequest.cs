/*
 * Registers the server at startup. The constructor captures the running agent version and reads
 * the tags and environment from config. GetRequestModel builds the startup model from these and
 * logs it. On 200, the server's last-activity time is reset, and the body is kept both as a string
 * and deserialized into a ServerFeatureConfig in TsObject. Any other status returns without a
 * Status assigned.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.CommonConfig;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.Configurations.Util;

namespace NordaRel.Requests
{
    public class ServerRequest : JsonTeamServerBaseRequest<AgentStartupRequest>
    {
        private readonly string _version;
        private readonly ServerEnvironment? _environment;
        private readonly string _serverTags;

        public override string ServicePath => "/Telrario/api/ng/servers/";
        public override bool RequiresPreflight => false;

        public ServerRequest(IRequestServerInfo serverInfo, IConfig config) : base(serverInfo, null)
        {
            _version = VersionUtil.CurrentVersion.ToString();
            // Config is read once, at construction. Later changes to the config are not seen by
            // this request.
            _serverTags = config.GetStringValue("server.tags");
            var serverEnvironment = config.GetStringValue("server.environment");
            // An unset environment is sent as a null environment.
            _environment = string.IsNullOrEmpty(serverEnvironment) ? (ServerEnvironment?)null : ConfigUtil.ParseServerEnvironment(serverEnvironment);
        }

        public override AgentStartupRequest GetRequestModel()
        {
            var model = new AgentStartupRequest
            {
                Version = _version,
                Environment = _environment,
                Tags = _serverTags
            };

            // Logged on every call, so building the body twice logs twice.
            Logging.LogInfo($"Sending server startup with environment = {model.Environment}, version = {model.Version}, tags = {model.Tags}");
            return model;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                // This is the same timestamp ServerActivityRequest measures from, so the first
                // activity report counts from the startup reply.
                Server.ServerActivityLastUpdate = DateTime.Now;
                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logging.LogInfo($"Received Server Config from TeamServer for {Server.ServerName} - '{Server.ServerPath}' ");
                tsResponse.ResponseBody = responseContent;
                // A body that cannot be deserialized throws out of both the async and sync paths,
                // after Status is already set to Success.
                var tsObject = JsonUtil.DeserializeObject<ServerFeatureConfig>(tsResponse.ResponseBody);
                tsResponse.TsObject = tsObject;
            }
            return tsResponse;
        }
    }
}
