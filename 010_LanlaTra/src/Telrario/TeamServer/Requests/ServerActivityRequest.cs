/*
 * Sends a server-activity report as JSON and turns the HTTP reply into a TeamServerResponse. The
 * constructor stamps the model with the time since the server's last recorded activity update. A
 * 200 reply moves that timestamp to now, so the next request measures from the last 200. 204 and
 * 304 also count as success but leave the timestamp unchanged.
 */
namespace Telrario.TeamServer.Requests
{
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages;
    using Telrario.TeamServer.Interfaces;
    using Telrario.TeamServer.Utilities;
    using System;
    using System.Threading.Tasks;

    public class ServerActivityRequest : JsonTeamServerBaseRequest<ServerActivityDTM>
    {
        public override string ServicePath => "/Telrario/api/ng/activity/server";

        public override bool RequiresPreflight => false;

        private readonly ServerActivityDTM _serverActivity;

        public ServerActivityRequest(IRequestServerInfo server, ServerActivityDTM serverActivity)
            : base(server, null)
        {
            _serverActivity = serverActivity;
            // Mutates the caller's DTM; for example, a last update 1.5 s ago gives 1500, with the
            // fraction truncated by the cast. This uses the constructor argument directly, before
            // any null check on Server.
            _serverActivity.MillisecondsSinceLastUpdate = (long)(DateTime.Now - server.ServerActivityLastUpdate).TotalMilliseconds;
        }
        public override ServerActivityDTM GetRequestModel()
        {
            return _serverActivity;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var responseObject = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Checked before the OK branch, so an authentication code returns at once without
            // reading the body.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                responseObject.Status = ResponseStatus.AuthenticationError;
                return responseObject;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                responseObject.Status = ResponseStatus.Success;

                // Server is a settable property and may have been cleared, so the timestamp update
                // is skipped when it is null.
                if (Server != null)
                {
                    Server.ServerActivityLastUpdate = DateTime.Now;
                }

                // The body is stored raw and not deserialized by this request.
                string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                responseObject.ResponseBody = responseBody;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.NoContent || response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                responseObject.Status = ResponseStatus.Success;
            }
            else
            {
                responseObject.Status = ResponseStatus.Failure;
            }

            return responseObject;
        }
    }
}
