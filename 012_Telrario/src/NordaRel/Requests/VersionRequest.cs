/*
 * Asks the server with a GET request whether there is an agent newer than the given version,
 * without server or application info. A 200 reply is a success and its body is kept. A 304 or 404
 * reply is also a success but has no body.
 */
using System.Net;
using System.Threading.Tasks;

namespace NordaRel.Requests
{
    public class VersionRequest : TeamServerBaseRequest
    {
        private readonly string _version;

        /// <summary>
        /// For example, "1.2.3" gives ".../newer/1.2.3". The version is appended as it stands, with
        /// no escaping.
        /// </summary>
        public override string ServicePath => "/Telrario/s/api/dotnet/newer/" + _version;
        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;
        public override bool RequiresPreflight => false;

        public VersionRequest(string version) : base(null, null)
        {
            _version = version;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Any status not listed leaves Status unassigned.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    tsResponse.Status = ResponseStatus.Success;
                    tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case HttpStatusCode.NotModified:
                case HttpStatusCode.NotFound:
                    tsResponse.Status = ResponseStatus.Success;
                    break;
            }

            return tsResponse;
        }
    }
}
