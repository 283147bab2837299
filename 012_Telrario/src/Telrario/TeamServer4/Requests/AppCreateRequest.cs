/*
 * Builds the body that asks the server to create an application record from the shared application
 * info, and maps the reply to a response status. Empty optional strings are sent as null. Only a
 * 200 reply has its body read, and the caller interprets it through ResponseBody.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class AppCreateRequest : JsonTeamServerBaseRequest<AppCreateRequestJson>
    {
        public AppCreateRequest(IRequestServerInfo server, IRequestApplicationInfo application)
            : base(server, application)
        {
        }

        public override string ServicePath => "/Telrario/api/ng/applications/create";
        public override bool RequiresPreflight => false;

        public override AppCreateRequestJson GetRequestModel()
        {
            // AppCode and AppTags become null only when null or empty, while SessionId and
            // SessionMetadata also become null when whitespace only. So a SessionId of "  " is
            // sent as null but an AppTags of "  " is sent as is; Group and Metadata pass through
            // unchanged.
            var requestBody = new AppCreateRequestJson
            {
                Group = Application.Group,
                Code = string.IsNullOrEmpty(Application.AppCode) ? null : Application.AppCode,
                Tags = string.IsNullOrEmpty(Application.AppTags) ? null : Application.AppTags,
                Metadata = Application.Metadata,
                SessionId = string.IsNullOrWhiteSpace(Application.SessionId) ? null : Application.SessionId,
                SessionMetadata = string.IsNullOrWhiteSpace(Application.SessionMetadata) ? null : Application.SessionMetadata
            };

            return requestBody;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Checks run in order and the first match wins. Codes matched by none, such as 404,
            // leave Status as constructed.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Status = ResponseStatus.Success;
                result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            else if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == HttpStatusCode.RequestTimeout)
            {
                // A 408 is reported as retryable rather than as a failure.
                result.Status = ResponseStatus.RetryNeeded;
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                result.Status = ResponseStatus.AppArchived;
            }
            else if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                result.Status = ResponseStatus.Failure;
            }

            return result;
        }
    }
}
