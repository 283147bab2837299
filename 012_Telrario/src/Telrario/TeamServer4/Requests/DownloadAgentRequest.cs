/*
 * Downloads an agent package with a GET and copies the reply body into a stream supplied by the
 * caller. It is built without server or application info, so Server and Application stay null
 * unless a caller sets them.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using HttpRequestMethod = Telrario.TeamServer4.Requests.TeamServerBaseRequest.HttpRequestMethod;

namespace Telrario.TeamServer4.Requests
{
    public class DownloadAgentRequest : TeamServerBaseRequest
    {
        /// <summary>
        /// Owned by the caller: it is written and flushed here but neither rewound nor disposed.
        /// </summary>
        private readonly Stream _fileStream;

        public DownloadAgentRequest(Stream fileStream)
            : base(null, null)
        {
            _fileStream = fileStream;
        }

        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;
        public override string ServicePath => "/Telrario/s/api/engine/download/dotnet";
        public override bool RequiresPreflight => false;

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Non-200 replies write nothing and leave Status as constructed; authentication codes
            // are not singled out.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                result.Status = ResponseStatus.Success;
                // The whole body is buffered in memory before it is written, so memory use grows
                // with the package size.
                byte[] responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                await _fileStream.WriteAsync(responseBytes, 0, responseBytes.Length);
                await _fileStream.FlushAsync();
            }
            return result;
        }
    }
}
