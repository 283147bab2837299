/*
 * Holds the response definition, capture filter and capture decision for one response. Until
 * CaptureDecision is set, it says nothing is analyzed and no body capture is expected.
 */
namespace LanlaTra.Model.Http
{
    public class ResponseState
    {
        private static readonly ResponseCaptureDecision NoAnalysisDecision = new ResponseCaptureDecision(
            isAnalyzed: false,
            isBodyCaptureExpected: false,
            isBodyCaptureRequired: false);

        public ResponseDefinition Response { get; set; }
        public ResponseCaptureDecision CaptureDecision { get; set; } = NoAnalysisDecision;
        public bool IsBodyCapturedFromFilter { get; set; }
        public IResponseCaptureFilter Filter { get; set; }
    }
}
