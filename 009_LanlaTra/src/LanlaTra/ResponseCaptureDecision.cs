namespace LanlaTra
{
    /// <summary>
    /// Stores the decisions for a request / response
    /// </summary>
    public struct ResponseCaptureDecision
    {
        /// <summary>
        /// Readonly fields keep the decision fixed once constructed; the default struct value has
        /// all three flags false.
        /// </summary>
        private readonly bool _shouldAnalyzeRequest;
        private readonly bool _shouldCreateResponseDef;
        private readonly bool _shouldCaptureResponseBody;

        /// <summary>
        /// Whether or not to analyze the request in the RouteAnalysisObservable
        /// </summary>
        public bool ShouldAnalyzeRequest => _shouldAnalyzeRequest;
        /// <summary>
        /// Whether or not to create a response def in ResponseDefRequestObservable
        /// </summary>
        public bool ShouldCreateResponseDef => _shouldCreateResponseDef;
        /// <summary>
        /// Whether or not to capture the response body.
        /// </summary>
        public bool ShouldCaptureResponseBody => _shouldCaptureResponseBody;

        /// <summary>
        /// Creates a decision
        /// </summary>
        /// <param name="shouldAnalyzeRequest">Whether or not the request analysis observable should analyze the request</param>
        /// <param name="shouldCreateResponseDef">Whether or not the response def observable should create a response def</param>
        /// <param name="shouldCaptureResponseBody">Whether or not the response body observable should capture the response body</param>
        public ResponseCaptureDecision(bool shouldAnalyzeRequest, bool shouldCreateResponseDef, bool shouldCaptureResponseBody)
        {
            _shouldAnalyzeRequest = shouldAnalyzeRequest;
            _shouldCreateResponseDef = shouldCreateResponseDef;
            _shouldCaptureResponseBody = shouldCaptureResponseBody;
        }

        /// <summary>
        /// Formatted like "Full": _shouldCreateResponseDef is true and _shouldCaptureResponseBody is true
        /// Formatted like "Def": _shouldCreateResponseDef is true and _shouldCaptureResponseBody is false
        /// Formatted like "False": _shouldCreateResponseDef is false (_shouldCaptureResponseBody does not affect ToString)
        /// </summary>
        public override string ToString()
        {
            // Only ShouldCreateResponseDef and ShouldCaptureResponseBody affect the text;
            // ShouldAnalyzeRequest is never shown, so two decisions can print the same string.
            if (ShouldCreateResponseDef)
            {
                // Body capture only shows up when a response def is created, e.g. (true, false,
                // true) prints "Def".
                return ShouldCaptureResponseBody ? "Full" : "Def";
            }
            else
            {
                return "False";
            }
        }


    }
}
