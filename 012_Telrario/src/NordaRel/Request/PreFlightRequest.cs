/*
 * Packs a list of requests into one JSON preflight call. The constructor does the work once: it
 * takes the server from the list and serialises every request's preflight entry into a cached
 * string. Each send then encodes that string as the body. A 200 reply becomes a success carrying
 * the reply text, an authentication code becomes an authentication error, and other codes keep the
 * status the response constructor sets.
 */
using DalteNo;
using DalteNo.Safe;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NordaRel.Request
{
    public class PreFlightRequest : ITeamServerRequest
    {
        private const string SERVICE_PATH = "/Telrario/api/ng/preflight";
        private readonly string _preFlightJson;

        public List<ITeamServerRequest> Requests { get; private set; }

        /// <summary>
        /// Server comes from the first request whose Server is set, and stays null if none has one.
        /// Application is always null. An empty list still gives JSON with an empty message list.
        /// </summary>
        public PreFlightRequest(List<ITeamServerRequest> requests) : base(null, null)
        {
            foreach (var request in requests)
            {
                if (request.Server != null)
                {
                    Server = request.Server;
                    break;
                }
            }

            Requests = requests;
            _preFlightJson = CreatePreFlightJson(requests);
        }

        /// <summary>
        /// Each entry's key is its 0-based position in the list, so three requests get keys 0, 1
        /// and 2. An entry that is not a PreflightMessageDTM makes the cast throw.
        /// </summary>
        private static string CreatePreFlightJson(List<ITeamServerRequest> requests)
        {
            var index = 0;

            var preflightList = new PreflightDTM();
            preflightList.Messages = new List<PreflightMessageDTM>();

            foreach (var request in requests)
            {
                preflightList.Messages.Add((PreflightMessageDTM)request.GetPreflightObject(index++));
            }

            return JsonUtil.SerializeObject(preflightList);
        }

        public override byte[] GetRequestBody()
        {
            return UTF8Encoding.UTF8.GetBytes(_preFlightJson);
        }

        public override string GetServicePath()
        {
            return SERVICE_PATH;
        }

        /// <summary>
        /// Throws, so a list that holds a PreFlightRequest fails in CreatePreFlightJson when the
        /// outer bundle is built.
        /// </summary>
        public override object GetPreflightObject(int key)
        {
            throw new NotSupportedException();
        }

        public override bool RequiresPreflight()
        {
            throw new NotSupportedException();
        }

        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            // Blocks the calling thread until the async version finishes.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override string GetContentType()
        {
            return "application/json";
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var retVal = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                retVal.Status = ResponseStatus.Success;
                retVal.ResponseBody = await response
                                            .Content
                                            .ReadAsStringAsync()
                                            .ConfigureAwait(false);
            }
            else if (IsAuthenticationError(response.StatusCode))
            {
                retVal.Status = ResponseStatus.AuthenticationError;
            }

            // Codes other than 200 carry no body.
            return retVal;
        }
    }
}
