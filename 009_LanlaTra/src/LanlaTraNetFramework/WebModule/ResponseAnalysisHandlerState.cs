/*
 * Reads the pipeline mode and the protect, assess and header-scan settings once, when the object
 * is built. It keeps them beside the capture decider and response analyzer it is handed, and
 * exposes all of them as read-only properties, so callers reuse one snapshot instead of querying
 * configuration again.
 */
using DalteNo.Configurations;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Framework;

namespace LanlaTraNetFramework.WebModule
{
    public class ResponseAnalysisHandlerState
    {
        private readonly IResponseAnalyzer _analyzer;
        private readonly IResponseCaptureDecider _captureDecider;
        private readonly bool _shouldCollectOnlyHeaders;
        private readonly bool _inProtectMode;
        private readonly bool _inAssessMode;
        private readonly bool _integratedPipeline;

        public IResponseAnalyzer Analyzer => _analyzer;
        public IResponseCaptureDecider CaptureDecider => _captureDecider;
        public bool ShouldCollectOnlyHeaders => _shouldCollectOnlyHeaders;
        public bool InProtectMode => _inProtectMode;
        public bool InAssessMode => _inAssessMode;
        public bool IntegratedPipeline => _integratedPipeline;

        public ResponseAnalysisHandlerState(
            IConfiguration config,
            IHttpRuntime httpRuntime,
            IResponseCaptureDecider responseCaptureDecider,
            IResponseAnalyzer responseAnalyzer)
        {
            _integratedPipeline = httpRuntime.UsingIntegratedPipeline;

            _captureDecider = responseCaptureDecider;
            // True only when response scanning is off and header scanning is on:
            // enable_scan_response=false with enable_scan_headers=true gives true, while both true
            // gives false. It does not look at assess.enable, which is kept separately in
            // InAssessMode.
            _shouldCollectOnlyHeaders =
                !config.GetBoolValue("assess.enable_scan_response") &&
                config.GetBoolValue("assess.enable_scan_headers");
            _inProtectMode = config.GetBoolValue("protect.enable");
            _inAssessMode = config.GetBoolValue("assess.enable");

            // The assess response analyzer; its cookie rules take the session cookie name from
            // the sessionState section (FrameworkSessionCookieDetector).
            _analyzer = responseAnalyzer;
        }
    }
}
