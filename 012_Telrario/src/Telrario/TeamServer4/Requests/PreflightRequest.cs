/*
 * Batches the preflight messages of several requests into one call to the server. Each wrapped
 * request builds its message with its list position as key, so keys in the reply can be matched
 * back to the request at that index. A 200 body is returned as text for the caller to read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class PreflightRequest : JsonTeamServerBaseRequest<PreflightDTM>
    {
        private readonly List<TeamServerBaseRequest> _requests;

        public PreflightRequest(List<TeamServerBaseRequest> requests) : base(null, null)
        {
            _requests = requests;
            // The batch has no server of its own. It borrows the Server of the first wrapped
            // request that has one, and stays null if none does.
            Server = _requests.FirstOrDefault(x => x.Server != null)?.Server;
        }

        public override string ServicePath => "/Telrario/api/ng/preflight";
        public override bool RequiresPreflight => throw new System.NotImplementedException();

        public override PreflightDTM GetRequestModel()
        {
            // Every request in the list must override GetPreflightObject, since the base version
            // throws NotImplementedException. Example: three requests get keys 0, 1 and 2.
            var messagesList = _requests.Select((request, i) => request.GetPreflightObject(i)).ToList();
            var messages = new PreflightDTM
            {
                Messages = messagesList
            };
            return messages;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Status = ResponseStatus.Success;
                result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }

            return result;
        }

    }
}
