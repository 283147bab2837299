/*
 * Decides for each OWIN request whether it should be analyzed and which parts of the response to
 * capture. The constructor and later config changes run HandleConfigChanged, which caches the
 * enable flags and a precomputed ResponseCaptureDecision in fields that Decide reads on every
 * request. Decide filters in a fixed order: a null request, sampling, GET requests whose Accept
 * header lists only static types, path exclusions, and then request content type. Any rejection
 * returns a shared static decision, and a request that passes every filter gets the cached
 * decision.
 */
namespace LanlaTra.Owin.Middleware
{
    using System;
    using System.Globalization;
    using System.Linq;

    using DalteNo;
    using DalteNo.CommonConfig;
    using DalteNo.Logs;
    using LanlaTra.Model.Sampling;
    using LanlaTra.Protect;
    using LanlaTra.Sensors.Exclusions;

    using Microsoft.Owin;

    /// <summary>
    /// Determines whether the OWIN request should be analyzed or not, 
    /// and whether to capture response bodies for assessment purposes.
    /// </summary>
    public class OwinRequestAnalysisDecider : IOwinRequestAnalysisDecider
    {
        /// <summary>
        /// Shared decision returned by every rejecting branch of Decide, and cached when no feature
        /// is enabled.
        /// </summary>
        private static readonly ResponseCaptureDecision NoAnalyzeNoResponseCapture =
            new ResponseCaptureDecision(shouldAnalyzeRequest: false, shouldCaptureResponseBody: false, captureResponse: false);

        /// <summary>
        /// The request is still analyzed, but no part of the response is captured.
        /// </summary>
        private static readonly ResponseCaptureDecision AnalyzeButDontCaptureResponse =
            new ResponseCaptureDecision(shouldAnalyzeRequest: true, shouldCaptureResponseBody: false, captureResponse: false);

        private readonly RequestSampling _sampling;
        private readonly IProtectManager _protectManager;
        private readonly IExclusionManager _exclusionManager;
        private readonly IConfig _config;

        /// <summary>
        /// These flags are rewritten by the config-change handler and read by Decide without any
        /// locking.
        /// </summary>
        private bool _isAssessEnabled;
        private bool _isProtectEnabled;
        private bool _shouldSample;

        // cache config value for assessment, and response capture array
        private ResponseCaptureDecision _captureDecision = NoAnalyzeNoResponseCapture;

        /// <summary>
        /// A change to any of these exact keys makes OnConfigChanged recompute the cached state.
        /// </summary>
        private readonly string[] _modulesThatNeedResponseCapture =
        {
            "protect.enable",
            "assess.enable",
            "inventory.enable",
            "agent.dotnet.web_module_whitelist",
            "assess.enable_scan_headers",
            "assess.enable_scan_response",
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="OwinRequestAnalysisDecider"/> class.
        /// </summary>
        /// <param name="config">
        /// The configuration.
        /// </param>
        /// <param name="sampling">
        /// The sampling configuration.
        /// </param>
        /// <param name="protectManager">
        /// The protect Manager.
        /// </param>
        /// <param name="exclusionManager">
        /// The exclusion Manager.
        /// </param>
        public OwinRequestAnalysisDecider(
            IConfig config,
            RequestSampling sampling,
            IProtectManager protectManager,
            IExclusionManager exclusionManager)
        {
            this._config = config;
            this._sampling = sampling;
            this._exclusionManager = exclusionManager;
            this._protectManager = protectManager;

            // The state is computed before subscribing, so Decide has a valid decision from the
            // first call.
            this.HandleConfigChanged(config);
            config.ConfigChanged += this.OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
        {
            // The state is recomputed once, however many watched keys changed in the same event.
            if (args.ChangedValueKeys.Exists(this.NeedsToBeChanged))
            {
                this.HandleConfigChanged(this._config);
            }
        }

        private void HandleConfigChanged(IConfig config)
        {
            var protect = config.GetBoolValue("protect.enable");
            var assess = config.GetBoolValue("assess.enable");
            var inventory = config.GetBoolValue("inventory.enable");

            this._isProtectEnabled = protect;
            this._isAssessEnabled = assess;
            // Sampling applies only when protect is off. For example, protect=false, assess=false
            // and inventory=true gives true, while protect=true always gives false.
            this._shouldSample = !this._isProtectEnabled && (this._isAssessEnabled || inventory);
            // With all three features off, every request that passes the filters in Decide gets
            // the no-analysis decision.
            if (!(this._isProtectEnabled || this._isAssessEnabled || inventory))
            {
                this._captureDecision = NoAnalyzeNoResponseCapture;
                return;
            }

            // The response body needs both assess and its scan_response setting.
            var captureResponseBody = this._isAssessEnabled &&
                                     config.GetBoolValue("assess.enable_scan_response");

            // Capturing the body implies capturing headers, so scan_response alone is enough.
            var captureResponseHeaders = 
                captureResponseBody
                || (this._isAssessEnabled && config.GetBoolValue("assess.enable_scan_headers"));

            // Protect alone turns this on. This value is passed as shouldCaptureResponseBody
            // below.
            var catureResponse = this._isProtectEnabled || captureResponseHeaders;

            // With protect on and assess off, this is true only when the protect manager reports
            // that it needs full responses.
            var captureResponseStatusCode = captureResponseBody
                                            || (this._isProtectEnabled
                                                && this._protectManager != null
                                                && this._protectManager.NeedsToAnalyzeFullResponses());

            // Example: assess on, scan_response on and protect off gives (true, true, true).
            // Protect on with assess off and no full-response need gives (true, true, false).
            this._captureDecision = new ResponseCaptureDecision(shouldAnalyzeRequest: true, shouldCaptureResponseBody: catureResponse, captureResponse: captureResponseStatusCode);
        }

        /// <summary>
        /// This method will determine whether a request should be analyzed for security vulnerabilities.
        /// </summary>
        /// <param name="httpRequest">
        /// The HTTP request.
        /// </param>
        /// <returns>
        /// The <see cref="ResponseCaptureDecision"/>.
        /// </returns>
        public ResponseCaptureDecision Decide(OwinRequest httpRequest)
        {
            if (httpRequest == null)
            {
                return NoAnalyzeNoResponseCapture;
            }

            if (this._shouldSample)
            {
                // A missing or unparsable header leaves contentLength at 0 for the sampling check.
                int.TryParse(httpRequest.Headers["Content-length"], out var contentLength);
                // A null query string is replaced with an empty string before the sampler sees it.
                if (!this._sampling.ShouldRequestBeAnalyzed(httpRequest.Method, httpRequest.Path.Value,
                    httpRequest.QueryString.Value ?? string.Empty, contentLength))
                {
                    return NoAnalyzeNoResponseCapture;
                }
            }

            // Only an exact, case-sensitive "GET" reaches the Accept-header check.
            if (httpRequest.Method == "GET")
            {
                if (this.IsDeterminedNotAHtmlGetByRequestHeaders(httpRequest.Headers))
                {
                    return NoAnalyzeNoResponseCapture;
                }
            }

            if (this.NotWorthCapturingBasedOnPath(httpRequest.Path.Value))
            {
                return NoAnalyzeNoResponseCapture;
            }

            // This checks the request's content type, not the response's.
            if (!IsWorthCapturingBasedOnContentType(httpRequest.ContentType))
            {
                // ok to capture the request, but don't bother with response
                return AnalyzeButDontCaptureResponse;
            }

            // A request that passed every filter gets the decision precomputed from config.
            return this._captureDecision;
        }

        /// <summary>
        /// Returns true only when every Accept value is CSS, JavaScript or an image. A missing or
        /// empty Accept header returns false, so the request is kept. For example, "image/png,
        /// image/webp" gives true, and "text/html, image/png" gives false.
        /// </summary>
        private bool IsDeterminedNotAHtmlGetByRequestHeaders(IHeaderDictionary headerDictionary)
        {
            var acceptValues = headerDictionary.GetCommaSeparatedValues("Accept");
            var acceptArray = acceptValues?.ToArray();
            if (acceptArray == null || acceptArray.Length == 0)
            {
                return false;
            }

            return Array.TrueForAll(
                acceptArray,
                (contentType) =>
                    contentType.Equals("text/css", StringComparison.OrdinalIgnoreCase) ||
                    contentType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase) ||
                    contentType.StartsWith("image/", StringComparison.Ordinal));
        }

        /// <summary>
        /// A null or empty content type counts as worth capturing. The value is lowercased first,
        /// so "Text/HTML" matches. "text/html; charset=utf-8" fails the exact match but falls
        /// through to true at the end. "application/javascript" is rejected by the suffix check.
        /// </summary>
        private static bool IsWorthCapturingBasedOnContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            contentType = contentType.ToLower(CultureInfo.InvariantCulture);
            if (contentType.Equals("text/html", StringComparison.Ordinal))
            {
                return true;
            }

            if (contentType.StartsWith("image/", StringComparison.Ordinal))
            {
                return false;
            }

            if (contentType.EndsWith("/javascript", StringComparison.Ordinal))
            {
                return false;
            }

            if (contentType.StartsWith("audio/", StringComparison.Ordinal))
            {
                return false;
            }

            if (contentType.StartsWith("video/", StringComparison.Ordinal))
            {
                return false;
            }

            if (contentType.StartsWith("font/", StringComparison.Ordinal))
            {
                return false;
            }

            switch (contentType)
            {
                case "text/css":
                case "application/zip":
                case "application/pdf":
                    return false;
            }

            return true;
        }

        private bool NotWorthCapturingBasedOnPath(string path)
        {
            var info = new
            {
                Path = path,
            };

            // An empty path is never treated as excluded.
            if (string.IsNullOrEmpty(info.Path))
            {
                return false;
            }

            // A path is skipped only when it is excluded for every enabled mode. Example: with
            // assess and protect both on, a path excluded only for assess fails the inner check
            // here. It also fails the protect check below, so it is still analyzed.
            if (this._isAssessEnabled && this.IsDisabled(info.Path, ExclusionMode.Assess))
            {
                if (!this._isProtectEnabled || this._isProtectEnabled && this.IsDisabled(info.Path, ExclusionMode.Protect))
                {
                    // The message is built inside a lambda, so the string is only assembled when
                    // verbose logging asks for it.
                    Logging.LogVerbose(() => "ResponseData will not be collected for:" + info.Path + " (matched exclusion)");
                    return true;
                }
            }

            // This mirrors the block above for a path that is first found excluded by protect.
            if (this._isProtectEnabled && this.IsDisabled(info.Path, ExclusionMode.Protect))
            {
                if (!this._isAssessEnabled || this._isAssessEnabled && this.IsDisabled(info.Path, ExclusionMode.Assess))
                {
                    Logging.LogVerbose(() => "ResponseData will not be collected for:" + info.Path + " (matched exclusion)");
                    return true;
                }
            }

            return false;
        }

        private bool IsDisabled(string path, ExclusionMode mode)
        {
            // A null manager, or no URL exclusions covering all rules for the mode, means nothing
            // is disabled and IsDisabledByUrl is not called.
            if (this._exclusionManager == null || !this._exclusionManager.HasUrlExclusionsForAllRules(mode))
            {
                return false;
            }

            return this._exclusionManager.IsDisabledByUrl(mode, null, path);
        }

        private bool NeedsToBeChanged(string configValue)
        {
            // Matching uses exact, case-sensitive string equality against the watched keys.
            return this._modulesThatNeedResponseCapture.Any(mod => mod == configValue);
        }
    }
}
