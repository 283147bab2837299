/*
 * Downloads the agent package with a GET and copies the whole response body into a stream the
 * caller supplies.
 */
using System.IO;
using System.Threading.Tasks;

namespace Telrario.TeamServer.Requests {

    public class DownloadAgentRequest : TeamServerBaseRequest {

        private readonly Stream _fileStream;

        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;

        public override string ServicePath => "/Telrario/s/api/engine/download/dotnet";

        public override bool RequiresPreflight => false;

        /// <summary>
        /// No server info or application is passed to the base. The caller keeps the stream, which
        /// is written and flushed but not closed here.
        /// </summary>
        public DownloadAgentRequest(Stream fileStream) : base(null, null) {
            _fileStream = fileStream;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response) {
            var resp = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // Only a 200 writes anything, and the body is buffered fully in memory first. Other
            // statuses return without setting Status or touching the stream.
            if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                resp.Status = ResponseStatus.Success;
                byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                await _fileStream.WriteAsync(bytes, 0, bytes.Length);
                await _fileStream.FlushAsync();
            }
            return resp;
        }
    }
}
