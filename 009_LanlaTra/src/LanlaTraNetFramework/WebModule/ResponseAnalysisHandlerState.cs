using System.Web.Configuration;
using DalteNo.Configurations;
using DalteNo.Wrappers;
using LanlaTraNetFramework.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Abstractions;

namespace LanlaTraNetFramework.WebModule
{
    /// <summary>
    /// Holds the per-application settings the response handler reads on each request, fixed when
    /// the state is built so configuration is not re-read per response.
    /// </summary>
    public class ResponseAnalysisHandlerState
    {
        private readonly NetFrameworkResponseAnalyzer _analyzer;
        private readonly ResponseCaptureDecider _captureDecider;
        private readonly bool _shouldCollectOnlyHeaders;
        private readonly bool _inProtectMode;
        private readonly bool _inAssessMode;
        private readonly bool _integratedPipeline;

        public NetFrameworkResponseAnalyzer Analyzer => _analyzer;
        public ResponseCaptureDecider CaptureDecider => _captureDecider;
        public bool ShouldCollectOnlyHeaders => _shouldCollectOnlyHeaders;
        public bool InProtectMode => _inProtectMode;
        public bool InAssessMode => _inAssessMode;
        public bool IntegratedPipeline => _integratedPipeline;

        public ResponseAnalysisHandlerState(
            IConfiguration config,
            LanlaTra.Sensors.SensorsInitState state,
            IConfigurationManager configurationManager,
            IFile file,
            IHttpRuntime httpRuntime,
            ResponseCaptureDecider responseCaptureDecider)
        {
            _integratedPipeline = httpRuntime.UsingIntegratedPipeline;

            _captureDecider = responseCaptureDecider;
            // True only when header scanning is on and full response scanning is off, so
            // header-only collection never applies once body scanning is enabled.
            _shouldCollectOnlyHeaders =
                !config.GetBoolValue("assess.enable_scan_response") &&
                config.GetBoolValue("assess.enable_scan_headers");
            _inProtectMode = config.GetBoolValue("protect.enable");
            _inAssessMode = config.GetBoolValue("assess.enable");

            // The three names are the session, forms-authentication and federated-authentication
            // cookie names handed to the analyzer's cookie rules.
            var cookieUtil = new LanlaTra.Assess.ResponseAnalysis.Rules.AspnetCookieUtil(
                GetAspnetSessionCookieName(configurationManager),
                ".ASPXFORMSAUTH",
                "FedAuth");

            _analyzer = new NetFrameworkResponseAnalyzer(config, state.AppCreationSettings, cookieUtil, file);
        }

        /// <summary>
        /// Reads the configured sessionState cookie name and falls back to the ASP.NET default when
        /// the section is absent or its name is null or empty.
        /// </summary>
        private static string GetAspnetSessionCookieName(IConfigurationManager configurationManager)
        {
            SessionStateSection sessionStateSection =
                configurationManager.GetSection("system.web/sessionState") as SessionStateSection;
            return string.IsNullOrEmpty(sessionStateSection?.CookieName)
                ? "ASP.NET_SessionId"
                : sessionStateSection.CookieName;
        }
    }
}
