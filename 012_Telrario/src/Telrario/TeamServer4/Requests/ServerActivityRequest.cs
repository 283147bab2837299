/*
 * Sends server-level activity to the server and records when the last 200 reply arrived. The
 * elapsed time since that reply is stamped on the activity object in the constructor, so it is
 * measured when the request is created, not when it is sent.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class ServerActivityRequest : JsonTeamServerBaseRequest<ServerActivityDTM>
    {
        private readonly ServerActivityDTM _serverActivity;

        public ServerActivityRequest(IRequestServerInfo server, ServerActivityDTM serverActivity)
            : base(server, null)
        {
            _serverActivity = serverActivity;
            // server is dereferenced here, so it must not be null. Example: a last update 8 s
            // before construction gives 8000, with fractional milliseconds truncated.
            _serverActivity.MillisecondsSinceLastUpdate = (long)(DateTime.Now - server.ServerActivityLastUpdate).TotalMilliseconds;
        }

        public override string ServicePath => "/Telrario/api/ng/activity/server";

        public override bool RequiresPreflight => false;

        public override ServerActivityDTM GetRequestModel()
        {
            return _serverActivity;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // Authentication codes are tested first, so they never reach the switch.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }
            else
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        result.Status = ResponseStatus.Success;
                        // Only a 200 moves ServerActivityLastUpdate. 204 and 304 count as success
                        // without moving it, so the next request still measures from the last 200.
                        Server.ServerActivityLastUpdate = DateTime.Now;
                        result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        break;
                    case HttpStatusCode.NoContent:
                    case HttpStatusCode.NotModified:
                        result.Status = ResponseStatus.Success;
                        break;
                    // Every other code becomes Failure, unlike the other requests in this
                    // document, which leave unmatched codes as constructed.
                    default:
                        result.Status = ResponseStatus.Failure;
                        break;
                }
            }

            return result;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }
    }
}
