/*
 * Asks the server whether a newer agent version than the given one exists. A 200 yields Success
 * with the response body; 304 and 404 also yield Success but leave the body unset, and any other
 * code leaves the status at its default.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Requests
{
    public class VersionRequest : TeamServerBaseRequest
    {
        private readonly string _version;

        /// <summary>
        /// The version string is placed in the path as given, e.g.
        /// "/Telrario/s/api/dotnet/newer/1.2.3".
        /// </summary>
        public override string ServicePath => $"/Telrario/s/api/dotnet/newer/{_version}";

        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;

        public override bool RequiresPreflight => false;

        public VersionRequest(string version)
            : base(null, null)
        {
            _version = version;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks on the async version, so both entry points return the same result.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    result.Status = ResponseStatus.Success;
                    result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    break;
                case HttpStatusCode.NotModified:
                case HttpStatusCode.NotFound:
                    // these are expected answers, do not retry
                    result.Status = ResponseStatus.Success;
                    break;
                default:
                    break;
            }

            return result;
        }
    }
}
