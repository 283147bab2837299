/*
 * Builds the application create payload from the application info and maps the TeamServer's status
 * code to a response status. Empty code and tags, and blank session id and session metadata, are
 * sent as null instead of as empty text. Only a 200 reads the body, which is passed back unparsed
 * in ResponseBody. Other codes set a status without reading the body.
 */
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// Reports the Create Application event to the TeamServer.
    /// </summary>
    public class AppCreateRequest : JsonTeamServerBaseRequest<AppCreateRequestJson>
    {
        /// <summary>
        /// App Create request path
        /// </summary>
        public override string ServicePath => "/Telrario/api/ng/applications/create";

        /// <summary>
        /// App create does not require preflight
        /// </summary>
        public override bool RequiresPreflight => false;

        /// <summary>
        /// Create create request object.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="application"></param>
        public AppCreateRequest(IRequestServerInfo server, IRequestApplicationInfo application) : base(server, application)
        {
        }

        /// <summary>
        /// Get the request body.
        /// </summary>
        /// <returns></returns>
        public override AppCreateRequestJson GetRequestModel()
        {
            // Code and Tags use IsNullOrEmpty while the session fields use IsNullOrWhiteSpace. So
            // a code of "  " is sent as it is, but a session id of "  " becomes null. Group and
            // Metadata are copied unchanged.
            return new AppCreateRequestJson
            {
                Group = Application.Group,
                Code = (string.IsNullOrEmpty(Application.AppCode)) ? null : Application.AppCode,
                Tags = (string.IsNullOrEmpty(Application.AppTags)) ? null : Application.AppTags,
                Metadata = Application.Metadata,
                SessionId = (string.IsNullOrWhiteSpace(Application.SessionId)) ? null : Application.SessionId,
                SessionMetadata = (string.IsNullOrWhiteSpace(Application.SessionMetadata)) ? null : Application.SessionMetadata
            };
        }

        /// <summary>
        /// Process the Http response message async.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // This synchronous version blocks on the async handler.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Handle the http response.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var teamServerResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // The checks run in order and stop at the first match. Codes that match none of them,
            // such as 404 or 410, keep the constructor's status.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                teamServerResponse.Status = ResponseStatus.Success;
                // The body is stored as raw text; this class does not parse it.
                teamServerResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (Utilities.HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                teamServerResponse.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                // A 408 is the only code here marked for a retry.
                teamServerResponse.Status = ResponseStatus.RetryNeeded;
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // Only the response is marked as archived here; the application's own status is
                // not changed in this method.
                teamServerResponse.Status = ResponseStatus.AppArchived;
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                teamServerResponse.Status = ResponseStatus.Failure;
            }

            return teamServerResponse;
        }
    }
}
