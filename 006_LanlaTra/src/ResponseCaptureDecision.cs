/*
 * Immutable set of three flags describing how a request's response is handled; ToString reduces
 * them to a short label.
 */
namespace LanlaTra
{
    public struct ResponseCaptureDecision
    {
        public bool ShouldAnalyzeRequest { get; }
        public bool ShouldCreateResponseDef { get; }
        public bool ShouldCaptureResponseBody { get; }

        public ResponseCaptureDecision(bool shouldAnalyzeRequest, bool shouldCreateResponseDef, bool shouldCaptureResponseBody)
        {
            ShouldAnalyzeRequest = shouldAnalyzeRequest;
            ShouldCreateResponseDef = shouldCreateResponseDef;
            ShouldCaptureResponseBody = shouldCaptureResponseBody;
        }

        public override string ToString()
        {
            // ShouldAnalyzeRequest never affects the label. With a response def,
            // ShouldCaptureResponseBody true gives "Full" and false gives "Def"; without one the
            // label is "False".
            if (ShouldCreateResponseDef)
            {
                return ShouldCaptureResponseBody ? "Full" : "Def";
            }

            return "False";
        }
    }
}
