/*
 * Announces the agent's server to the server at startup and turns the reply into a feature
 * configuration object. The constructor reads version, tags and environment once from
 * configuration, and GetRequestModel builds and logs the body from them. A 200 reply is parsed
 * into ServerFeatureConfig and placed on TsObject, with the raw text in ResponseBody. It also
 * moves ServerActivityLastUpdate, the same timestamp ServerActivityRequest measures from.
 */
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Logs;
using Telrario.TeamServer4.Utilities;
using System;

namespace Telrario.TeamServer4.Requests
{
    public class ServerRequest : JsonTeamServerBaseRequest<AgentStartupRequest>
    {
        private readonly string _version;
        private readonly ServerEnvironment? _environment;
        private readonly string _serverTags;

        public ServerRequest(IRequestServerInfo serverInfo, IConfiguration config)
            : base(serverInfo, null)
        {
            _version = VersionUtil.CurrentVersion.ToString();
            _serverTags = config.GetStringValue("server.tags");
            var environment = config.GetServerEnvironmentValue("server.environment");
            // The enum's default member is treated as not configured and sent as null.
            _environment = environment == default(ServerEnvironment) ? (ServerEnvironment?)null : environment;
        }

        public override string ServicePath => "/Telrario/api/ng/servers/";
        public override bool RequiresPreflight => false;

        public override AgentStartupRequest GetRequestModel()
        {
            var serverBody = new AgentStartupRequest
            {
                Version = _version,
                Environment = _environment,
                Tags = _serverTags,
            };
            Logging.LogInfo(() => $"Sending server startup with environment = {serverBody.Environment}, version = {serverBody.Version}, tags = {serverBody.Tags}");

            return serverBody;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public async override Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    // Stamped before the body is read, so the timestamp moves even if reading or
                    // parsing then throws.
                    Server.ServerActivityLastUpdate = DateTime.Now;
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    Logging.LogInfo(() =>
                        "Received Server Config from TeamServer for " + Server.ServerName + " - '"
                        + Server.ServerPath + "' ");

                    tsResponse.ResponseBody = responseBody;
                    // TsObject carries the parsed config, so callers need not parse ResponseBody
                    // again.
                    ServerFeatureConfig responseBodyData = JsonUtil.DeserializeObject<ServerFeatureConfig>(tsResponse.ResponseBody);
                    tsResponse.TsObject = responseBodyData;
                    break;

                case HttpStatusCode.RequestTimeout:
                    // A 408 is reported as retryable; other unmatched codes leave Status as
                    // constructed.
                    tsResponse.Status = ResponseStatus.RetryNeeded;
                    break;
            }

            // Checked after the switch, so an authentication code overrides the switch result.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }

            return tsResponse;
        }
    }
}
