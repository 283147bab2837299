/*
 * Holds three flags fixed at construction, with ToString folding two of them into a short label.
 */
namespace LanlaTra
{
    public readonly struct ResponseCaptureDecision
    {
        public bool ShouldAnalyzeRequest { get; }

        public bool ShouldCreateResponseDef { get; }

        public bool ShouldCaptureResponseBody { get; }

        public ResponseCaptureDecision(bool shouldAnalyzeRequest, bool shouldCreateResponseDef, bool shouldCaptureResponseBody)
        {
            ShouldAnalyzeRequest = shouldAnalyzeRequest;
            ShouldCaptureResponseBody = shouldCaptureResponseBody;
            ShouldCreateResponseDef = shouldCreateResponseDef;
        }

        /// <summary>
        /// ShouldAnalyzeRequest never changes the text: (true, false, true) prints "False", and
        /// (false, true, false) prints "Def".
        /// </summary>
        public override string ToString()
        {
            if (!ShouldCreateResponseDef)
                return "False";
            return ShouldCaptureResponseBody ? "Full" : "Def";
        }
    }
}
