/*
 * Combines the preflight messages of several other requests into one JSON post. Each message's key
 * is the position of its request in the list, so the server's reply can be matched back to the
 * request it refers to. On 200 the raw body is kept for the caller. Authentication-type statuses
 * are marked as such.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;

namespace NordaRel.Requests
{
    public class PreflightRequest : JsonTeamServerBaseRequest<PreflightDTM>
    {
        private readonly List<TeamServerBaseRequest> _requests;

        public override string ServicePath => "/Telrario/api/ng/preflight";
        /// <summary>
        /// This request is itself the preflight, so asking whether it needs one throws.
        /// </summary>
        public override bool RequiresPreflight => throw new NotSupportedException();

        public PreflightRequest(List<TeamServerBaseRequest> requests) : base(null, null)
        {
            _requests = requests;
            // Takes the Server of the first request that has one. If the list is empty, or no
            // request has a Server, Server stays null.
            var server = _requests.FirstOrDefault(x => x.Server != null)?.Server;
            Server = server;
        }

        public override PreflightDTM GetRequestModel()
        {
            // The key is the list index, so the third request gets key 2. A request that does not
            // override GetPreflightObject throws NotSupportedException here, and the whole batch
            // fails.
            var messages = _requests.Select((request, i) => request.GetPreflightObject(i)).ToList();

            return new PreflightDTM
            {
                Messages = messages
            };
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
                tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }

            return tsResponse;
        }
    }
}
