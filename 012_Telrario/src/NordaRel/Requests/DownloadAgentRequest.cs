/*
 * Fetches the .NET agent package with a GET request that carries no server or application info.
 * When the reply is 200, the whole body is copied into a stream that the caller supplies.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace NordaRel.Requests
{
    public class DownloadAgentRequest : TeamServerBaseRequest
    {
        public const string SERVICE_PATH = "/Telrario/s/api/engine/download/dotnet";

        private readonly Stream _fileStream;

        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;
        public override string ServicePath => SERVICE_PATH;
        public override bool RequiresPreflight => false;

        /// <summary>
        /// The stream belongs to the caller. It is written to but never flushed, rewound or
        /// disposed here.
        /// </summary>
        public DownloadAgentRequest(Stream fileStream) : base(null, null)
        {
            _fileStream = fileStream;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // The sync path blocks on the async one, so both paths share the same handling.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                // The whole body is read into memory before it is written. Any status other than
                // 200 writes nothing, so the stream is left unchanged.
                var result = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                _fileStream.Write(result, 0, result.Length);
            }

            return tsResponse;
        }
    }
}
