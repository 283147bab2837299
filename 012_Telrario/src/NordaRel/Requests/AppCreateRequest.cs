/*
 * Builds the request that registers the application with TeamServer and maps the reply to a
 * response status. GetRequestModel copies identity fields from Application into a fresh model on
 * each call, turning empty codes and tags and blank session values into null.
 * ProcessHttpResponseAsync reads the body only on a 200 and leaves it as raw text in ResponseBody
 * for the caller. Unlike the activity reply, a 409 here sets AppArchived without changing
 * Application itself.
 */
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NordaRel.Requests
{
    public class AppCreateRequest : JsonTeamServerBaseRequest<AppCreateRequestJson>
    {
        public override string ServicePath => @"/Telrario/api/ng/applications/create";

        public override bool RequiresPreflight => false;

        public AppCreateRequest(IRequestServerInfo server, IRequestApplicationInfo application) : base(server, application)
        {
        }

        public override AppCreateRequestJson GetRequestModel()
        {
			// A new model on each call, so nothing from an earlier attempt carries over; an empty
			// AppCode and a whitespace-only SessionId both become null, while Group and Metadata
			// pass through unchanged.
			return new AppCreateRequestJson()
			{
				Group = Application.Group,
				Code = (string.IsNullOrEmpty(Application.AppCode) ? null : Application.AppCode),
				Tags = (string.IsNullOrEmpty(Application.AppTags) ? null : Application.AppTags),
				Metadata = Application.Metadata,
				SessionId = String.IsNullOrWhiteSpace(Application.SessionId) ? null : Application.SessionId,
				SessionMetadata = String.IsNullOrWhiteSpace(Application.SessionMetadata) ? null : Application.SessionMetadata
			};
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks on the async version so the sync and async paths map statuses identically.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            TeamServerResponse teamServerResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                teamServerResponse.Status = ResponseStatus.Success;
                // The body is stored unparsed; this method does not interpret it.
                teamServerResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                teamServerResponse.Status = ResponseStatus.AppArchived;
            }
            else if (IsAuthenticationError(response.StatusCode))
            {
                teamServerResponse.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                teamServerResponse.Status = ResponseStatus.Failure;
            }

            return teamServerResponse;
        }
    }
}
