using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using NLog;
using DalteNo.Configurations;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using JalveMex.StaticFile;
using System.Globalization;
using DalteNo.Logs;
using LanlaTra.Product.Shared.Exclusions;

// ReSharper disable once CheckNamespace
namespace JalveMex
{
    /// <summary>
    /// An implementation of <see cref="INetCoreRequestAnalysisDecider"/>
    /// </summary>
    public class NetCoreRequestAnalysisDecider : INetCoreRequestAnalysisDecider, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(NetCoreRequestAnalysisDecider));
        /// <summary>
        /// The three flags appear to be analyze, capture request body and scan response, as the
        /// default decision built in UpdateConfiguration fills them in that order.
        /// </summary>
        private static readonly ResponseCaptureDecision NoAnalysisDecision = new ResponseCaptureDecision(false, false, false);
        /// <summary>
        /// Analyze the request but neither capture its body nor scan its response; returned when
        /// the request content type is one never worth capturing.
        /// </summary>
        private static readonly ResponseCaptureDecision NoCaptureDecision = new ResponseCaptureDecision(true, false, false);

        private readonly ITelrarioStaticFileHandler _staticFileHandler;
        private readonly RequestSampling _sampling;
        private readonly IExclusionManager _exclusionManager;
        private readonly IConfiguration _config;

        private bool _assessEnabled;
        private bool _protectEnabled;
        private bool _allModesOff;
        private bool _useSamplingSettings;

        // The general default if we don't say otherwise is to not analyze. Configuration must decide.
        private ResponseCaptureDecision _defaultCaptureDecision = NoAnalysisDecision;

        // Values in this list could change the decision on how we capture the request.
        private readonly string[] _keysThatCouldChangeAnalysisDecision =
        {
            "protect.enable",
            "assess.enable",
            "inventory.enable",
            "agent.dotnet.web_module_allowlist",
            "assess.enable_scan_headers",
            "assess.enable_scan_response"
        };

        /// <summary>
        /// Initializes an instance of <see cref="NetCoreRequestAnalysisDecider"/>
        /// </summary>
        /// <param name="config">The config object read from the config file</param>
        /// <param name="sampling">The request sampling object determines the rate of analysis</param>
        /// <param name="staticFileHandler">Used to determine static file requests</param>
        /// <param name="exclusionManager">Used to determine if certain routes are excluded</param>
        public NetCoreRequestAnalysisDecider(IConfiguration config, RequestSampling sampling, ITelrarioStaticFileHandler staticFileHandler, IExclusionManager exclusionManager)
        {
            _config = config;
            _staticFileHandler = staticFileHandler;
            _sampling = sampling;
            _exclusionManager = exclusionManager;

            UpdateConfiguration(config);
            config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // check if configs have changed that could determine our analysis decision
            if (e.ChangedValueKeys.Exists(s => Array.Exists(_keysThatCouldChangeAnalysisDecision, k => k == s)))
            {
                UpdateConfiguration(_config);
            }
        }

        /// <summary>
        /// Reads configs to determine the default capture decision 
        /// </summary>
        private void UpdateConfiguration(IConfiguration config)
        {
            // These fields are written one by one without a lock, so a request decided during a
            // reload may see a mix of old and new values.
            var protectEnabled = config.GetBoolValue("protect.enable");
            var assessEnabled = config.GetBoolValue("assess.enable");
            var inventoryEnabled = config.GetBoolValue("inventory.enable");

            _protectEnabled = protectEnabled;
            _assessEnabled = assessEnabled;

            // Sampling applies only when Protect is off, since Protect must see every request;
            // with Protect on, every request passes this step.
            _useSamplingSettings = !protectEnabled && (assessEnabled || inventoryEnabled);
            // When true, Decide returns before touching sampling or any header, so turning every
            // mode off costs nothing per request.
            _allModesOff = !protectEnabled && !assessEnabled && !inventoryEnabled;

            if (_allModesOff)
            {
                _defaultCaptureDecision = NoAnalysisDecision;
                return;
            }

            bool scanResponse;
            if (assessEnabled)
            {
                // Only used for Response Data Collection (Assess Only)
                scanResponse = config.GetBoolValue("assess.enable_scan_response");
            }
            else
            {
                // The response is not scanned for Protect and Inventory
                scanResponse = false;
            }
            
            bool analyzeResponseHeaders;
            if (assessEnabled)
            {
                // Will we analyze response headers
                // Only used for Response Headers (Assess Only)
                var scanResponseHeaders = config.GetBoolValue("assess.enable_scan_headers");
                analyzeResponseHeaders = scanResponseHeaders;
            }
            else
            {
                // Analyze Response Headers is always false for (Protect/Inventory)
                analyzeResponseHeaders = false;
            }

            // informs the downstream assessement/protection decision but does not analyze by itself
            var captureRequestBody = protectEnabled || scanResponse || analyzeResponseHeaders;

            // Example: Protect off, Assess on, scan_response false, scan_headers true gives (true,
            // true, false), so the body is captured but the response is not scanned.
            _defaultCaptureDecision = new ResponseCaptureDecision(true, captureRequestBody, scanResponse);
        }

        /// <inheritdoc cref="INetCoreRequestAnalysisDecider"/>
        /// <remarks>
        /// To support runtime configuration updates the intermediate decision (all off, capture null, sampling random) are made within this function
        /// </remarks>
        public ResponseCaptureDecision Decide(HttpRequest httpRequest)
        {
            ResponseCaptureDecision decision;

            if (httpRequest == null)
            {
                return NoAnalysisDecision;
            }

            if (_allModesOff)
            {
                return NoAnalysisDecision;
            }

            try
            {
                // Sampling runs before the static-file and path checks, so a request that is
                // sampled and then dropped as static still counts toward the sampling rate.
                if (_useSamplingSettings)
                {
                    // if Protect is off, we'll do rate sampling, otherwise we analyze everything
                    var isSampling = _sampling.ShouldRequestBeAnalyzed(
                        httpRequest.Method, httpRequest.Path, httpRequest.QueryString.Value ?? string.Empty, (int)httpRequest.ContentLength.GetValueOrDefault());
                    if (!isSampling)
                    {
                        return NoAnalysisDecision;
                    }
                }

                // if this is a GET request, we need to quickly check if its a static file request, processing can stop immediately if it is (no analysis)
                if (httpRequest.Method == HttpMethods.Get)
                {
                    if (_staticFileHandler.IsStaticFile(httpRequest))
                    {
                        return NoAnalysisDecision;
                    }

                    if (IsOnlySafeAcceptHeaders(httpRequest.Headers))
                    {
                        return NoAnalysisDecision;
                    }
                }

                if (IsPathIgnored(httpRequest.Path))
                {
                    return NoAnalysisDecision;
                }

                // A skipped content type still gets analysis, only without body capture or
                // response scan, unlike the earlier checks that drop analysis entirely.
                if (!ShouldCaptureBasedOnRequestContentType(httpRequest.ContentType))
                {
                    return NoCaptureDecision;
                }

                // If we reached here, we should scan the request
                decision = _defaultCaptureDecision;
            }
            catch (Exception e)
            {
                // Any failure in sampling, static-file or exclusion checks falls back to no
                // analysis rather than letting the exception reach the request pipeline.
                Logger.Warn(e, "An exception was thrown when deciding on request analysis, no analysis will be preformed on this request.");

                decision = NoAnalysisDecision;
            }

            return decision;
        }

        /// <summary>
        /// If we have only the accept headers text/css text/javascript or image/*, we aren't going to process this request.
        /// </summary>
        /// <remarks>There are further rules applied in <see cref="ShouldCaptureBasedOnRequestContentType"/></remarks>
        private bool IsOnlySafeAcceptHeaders(IHeaderDictionary headerDictionary)
        {
            var headers = headerDictionary.GetCommaSeparatedValues(HeaderNames.Accept);

            // No Accept header means the client gave no hint, so the request is not treated as a
            // static asset.
            if (headers == null || headers.Length == 0)
            {
                return false;
            }

            // All accepted values must be one of the safe types
            return Array.TrueForAll(headers, acceptType =>
                acceptType.Equals("text/css", StringComparison.OrdinalIgnoreCase) || acceptType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase) || acceptType.StartsWith("image/", StringComparison.Ordinal));
        }

        /// <summary>
        /// Logic to understand when we should analyze the Request payload. Requests without a Content Type are captured.
        /// No request will make it here that are common static files.
        /// </summary>
        private static bool ShouldCaptureBasedOnRequestContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            // Lowercased once so every later comparison can be ordinal; parameters such as charset
            // are kept, so "text/html; charset=utf-8" misses the exact text/html match but still
            // falls through to true.
            contentType = contentType.ToLower(CultureInfo.InvariantCulture);

            if (contentType.Equals("text/html", StringComparison.Ordinal))
            {
                return true;
            }

            if (contentType.StartsWith("image/", StringComparison.Ordinal))
            {
                return false;
            }

            // Matches any family ending in /javascript, such as text/javascript and
            // application/javascript.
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

            if (contentType == "text/css" || contentType == "application/zip" || contentType == "application/pdf")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether the path is excluded by url for every enabled mode (Assess/Protect)
        /// </summary>
        /// <param name="path">The current request path</param>
        private bool IsPathIgnored(string path)
        {
            // Should not happen. Handled in HttpRequestVerifier too.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // A path is ignored only when excluded in every enabled mode; excluded for Assess
            // while Protect still wants it, the request is analyzed.
            if (_assessEnabled && IsPathExcluded(path, ExclusionMode.Assess))
            {
                if (!_protectEnabled || IsPathExcluded(path, ExclusionMode.Protect))
                {
                    Logger.Trace(() => "ResponseData will not be collected for:" + path + " (matched exclusion)");
                    return true;
                }
            }

            // Mirrors the Assess branch for the case where only the Protect exclusion matches
            // first, so the order of the two modes does not change the result.
            if (_protectEnabled && IsPathExcluded(path, ExclusionMode.Protect))
            {
                if (!_assessEnabled || IsPathExcluded(path, ExclusionMode.Assess))
                {
                    Logger.Trace(() => "ResponseData will not be collected for:" + path + " (matched exclusion)");
                    return true;
                }
            }

            return false;
        }

        private bool IsPathExcluded(string path, ExclusionMode mode)
        {
            if (_exclusionManager == null)
            {
                return false;
            }


            // A mode without URL exclusions covering all rules is reported as not excluded here,
            // keeping the request analyzable.
            if (!_exclusionManager.HasUrlExclusionsForAllRules(mode))
            {
                return false;
            }


            // The rule argument is null, asking about the path across the mode rather than one
            // rule.
            return _exclusionManager.IsDisabledByUrl(mode, null, path);
        }

        public void Dispose()
        {
            // Unhooks from the config event so the shared configuration does not keep this
            // instance alive or call it after disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
