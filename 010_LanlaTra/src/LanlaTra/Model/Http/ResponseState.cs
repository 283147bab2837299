using System.Net.Http.Headers;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;

namespace LanlaTra.Model.Http
{
    /// <summary>
    /// Per-request response tracking, stored in ResponseContext for the current async flow.
    /// </summary>
    public class ResponseState
    {
        /// <summary>
        /// Shared default with all three flags false, so a state never given a decision captures
        /// nothing; because it is shared, it must not be mutated.
        /// </summary>
        private static readonly ResponseCaptureDecision NoAnalysisDecision = new ResponseCaptureDecision(false, false, false);

        public ResponseDefinition Response
        {
            get;
            set;
        }

        /// <summary>
        /// Response capture decision which determines how and when the response should be captured.
        /// </summary>
        public ResponseCaptureDecision CaptureDecision { get; set; } = NoAnalysisDecision;

        /// <summary>
        /// This means that someone used the response body stream to fulfill this response.  We should
        /// get it from the filter later, instead of when calling <see cref="HttpResponse.CreateResponse(int, HttpRequestMessage, CookieHeaderValue)" />
        /// </summary>
        public bool IsBodyCapturedFromFilter { get; set; }

        public IResponseCaptureFilter Filter { get; set; }
    }
}
