using DalteNo.TeamServer;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// Retrieve the agent installer binary from the TeamServer.
    /// </summary>
    public class DownloadAgentRequest : TeamServerBaseRequest
    {
        /// <summary>
        /// The stream is supplied and owned by the caller. It is written to and flushed here but
        /// never disposed.
        /// </summary>
        private readonly Stream fileStream;

        /// <summary>
        /// HTTP GET verb.
        /// </summary>
        public override HttpRequestMethod HttpVerb => HttpRequestMethod.Get;

        /// <summary>
        /// Still autoconfig path 
        /// </summary>
        public override string ServicePath => "/Telrario/s/api/engine/download/dotnet";

        /// <summary>
        /// Download request does not require preflight 
        /// </summary>
        public override bool RequiresPreflight => false;

        /// <summary>
        /// Create download request policy object.
        /// </summary>
        /// <param name="fileStream"></param>
        public DownloadAgentRequest(Stream fileStream) : base(null, null)
        {
            this.fileStream = fileStream;
        }

        /// <summary>
        /// Process the Http response message.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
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

            // Nothing is written for a non-200 response, so the caller's stream is left untouched.
            if(response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                teamServerResponse.Status = ResponseStatus.Success;
                // The whole installer is buffered in memory before anything is written.
                var body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                await this.fileStream.WriteAsync(body, 0, body.Length);
                // Flushing makes the bytes reach the caller's stream before the response is
                // returned.
                await this.fileStream.FlushAsync();
            }

            return teamServerResponse;
        }
    }
}
