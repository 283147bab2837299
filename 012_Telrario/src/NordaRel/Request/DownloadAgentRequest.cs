namespace NordaRel.Request
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;

    /// <summary>
    /// Sends a messge to TeamServer for downloading the agent
    /// </summary>
    public class DownloadAgentRequest : ITeamServerRequest
    {
        #region Constants
        /// <summary>
        /// The path for this service
        /// </summary>
        public const string SERVICE_PATH = "/Telrario/s/api/engine/download/dotnet";

        /// <summary>
        /// The GET verb as a string
        /// </summary>
        private const string GET_VERB = "GET";

        #endregion

        /// <summary>
        /// The caller owns this stream: it is written to but never flushed, rewound or disposed
        /// here.
        /// </summary>
        private Stream _fileStream;

        /// <summary>
        /// Download requests are not tied to a server or application, so both base arguments are
        /// null.
        /// </summary>
        public DownloadAgentRequest(Stream fileStream)
            : base(null, null)
        {
            _fileStream = fileStream;
        }

        /// <summary>
        /// Gets the HTTP Verb to use when sending this request (GET or PUT as a string)
        /// </summary>
        /// <returns>GET</returns>
        public override string GetHttpVerb()
        {
            return GET_VERB;
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVICE_PATH;
        }

        #region Prelimary Validation requests

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="key">Not Implemented</param>
        /// <returns>Not Implemented</returns>
        /// <exception cref="NotImplementedException">Thrown if called</exception>
        public override object GetPreflightObject(int key)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Returns false
        /// </summary>
        /// <returns>False, this is not a secured operation</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }

        #endregion

        /// <summary>
        /// Processes the response from requesting the agent download
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Processes the response from requesting the agent download, writing the received bytes to the file stream
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                // The whole agent package is buffered in memory before being written to the
                // stream.
                var responseBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                _fileStream.Write(responseBytes, 0, responseBytes.Length);
            }
            // Non-200 responses write nothing and keep the default status.
            return tsResponse;
        }
    }
}
