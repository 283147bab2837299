/*
 * Bundles several TeamServer requests into one preflight JSON payload. The base is built with no
 * server or application, so the constructor keeps the component list and borrows the Server of the
 * first component that has one. GetRequestModel asks each component for its preflight object in
 * list order. The response handler reads the body on OK and flags authentication errors, and the
 * synchronous entry point blocks on the async one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using DalteNo.Http;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using Telrario.TeamServer4.Utilities;
using NLog.Fluent;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This requests package together other message requests into one JSON payload that is 
    /// expected to be received on the Team Server
    /// </summary>
    public class PreflightRequest : JsonTeamServerBaseRequest<PreflightDTM>
    {
        //--- Private data members ---------------------------------
        private readonly List<TeamServerBaseRequest> componentRequests;

        //--- Public Methods ----------------------
        //--- Constructors --------------------------------

        public override string ServicePath { get { return "/Telrario/api/ng/preflight";  } }

        public override bool RequiresPreflight
        {
            get { return false; }
        }

        public PreflightRequest(List<TeamServerBaseRequest> requests) : base(null, null)
        {
            this.componentRequests = requests;
            // If no component has a Server, or the list is empty, Server stays null.
            var firstRequest = requests.FirstOrDefault(request => request.Server != null);
            this.Server = firstRequest?.Server;
        }
        
        public override PreflightDTM GetRequestModel()
        {
            var preflightMessage = new PreflightDTM
            {
                Messages = componentRequests.Select((request, i) =>
                {
                    return request.GetPreflightObject(i);
                }).ToList()
            };

            return preflightMessage;
        }

        //--- Overriders ----------------------------------

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks on the async handler; ConfigureAwait(false) on the body read means the
            // continuation does not need the blocked caller's context to resume.
            return ProcessHttpResponseAsync(response)
                .GetAwaiter()
                .GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                default:
                    // Non-OK codes that are not authentication errors leave the constructed Status
                    // untouched.
                    if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
                        tsResponse.Status = ResponseStatus.AuthenticationError;
                    break;
            }

            return tsResponse;
        }
    }
}
