/*
 * Reports server activity as JSON, without preflight. The constructor writes into the caller's
 * model the milliseconds since the server's last recorded activity update. A 200 reply resets that
 * shared timestamp, so the next report measures from that moment. A 304 counts as success but
 * keeps the old timestamp.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace NordaRel.Requests
{
    public class ServerActivityRequest : JsonTeamServerBaseRequest<ServerActivityDTM>
    {
        private readonly ServerActivityDTM _serverActivity;

        public override string ServicePath => "/Telrario/api/ng/activity/server";
        public override bool RequiresPreflight => false;

        public ServerActivityRequest(IRequestServerInfo server, ServerActivityDTM serverActivity) : base(server, null)
        {
            _serverActivity = serverActivity;
            // For example, a last update 90.5 seconds ago gives 90500. The cast drops any fraction
            // of a millisecond. The passed model is changed in place, and a null server throws.
            _serverActivity.MillisecondsSinceLastUpdate = (long)(DateTime.Now - server.ServerActivityLastUpdate).TotalMilliseconds;
        }

        public override ServerActivityDTM GetRequestModel()
        {
            return _serverActivity;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // The authentication check runs first. So 408 RequestTimeout is reported as an
            // authentication error and never reaches the Failure branch below.
            if (IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }
            else
            {
                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:
                        tsResponse.Status = ResponseStatus.Success;
                        // Only 200 moves the timestamp forward. After a run of 304 replies, the
                        // next elapsed value keeps growing from the last 200.
                        Server.ServerActivityLastUpdate = DateTime.Now;
                        tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        break;
                    case HttpStatusCode.NotModified:
                        tsResponse.Status = ResponseStatus.Success;
                        break;
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.InternalServerError:
                    // The listed codes behave exactly like default. Every status not handled above
                    // is a Failure.
                    default:
                        tsResponse.Status = ResponseStatus.Failure;
                        break;
                }
            }

            return tsResponse;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }
    }
}
