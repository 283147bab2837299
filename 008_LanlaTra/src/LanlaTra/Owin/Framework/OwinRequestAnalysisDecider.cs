/*
 * Decides for each OWIN request whether to analyse it and what of the response to capture. The
 * protect, assess and inventory flags are read at construction, and read again whenever a
 * ConfigChanged event names a relevant key, then cached in fields that Decide reads. Decide
 * applies its checks in order: null request, all modes off, sampling, static-asset GETs, URL
 * exclusions, then request content type. It returns the cached default decision only when every
 * check passes. Dispose detaches the config handler.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using Microsoft.Owin;
using NLog;
using System;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Class that decides whether a given request should be analysed for CX
    /// </summary>
    public class OwinRequestAnalysisDecider : IOwinRequestAnalysisDecider, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(OwinRequestAnalysisDecider));

        private static readonly ResponseCaptureDecision NoAnalysisDecision = new ResponseCaptureDecision(false, false, false);
        /// <summary>
        /// Differs from NoAnalysisDecision only in its first flag, which is set.
        /// </summary>
        private static readonly ResponseCaptureDecision NoCaptureDecision = new ResponseCaptureDecision(true, false, false);


        /// <summary>
        /// A config change that touches any of these keys reloads the cached state; changes to
        /// other keys are ignored.
        /// </summary>
        private readonly string[] KeysThatCouldChangeAnalysisDecision = new string[] { "protect.enable", "assess.enable", "inventory.enable", "agent.dotnet.web_module_allowlist", "assess.enable_scan_headers" };

        private readonly IConfiguration _config;
        private readonly RequestSampling _sampling;
        private readonly LanlaTra.Product.Shared.Exclusions.IExclusionManager _exclusionManager;

        private bool _assessEnabled = false;
        private bool _protectEnabled = false;

        private bool _allModesOff = false;
        private bool _useSamplingSettings = false;
        /// <summary>
        /// Replaced by UpdateConfiguration in the constructor before any request is decided.
        /// </summary>
        private ResponseCaptureDecision _defaultCaptureDecision = NoAnalysisDecision;

        public OwinRequestAnalysisDecider(IConfiguration config, RequestSampling sampling, LanlaTra.Product.Shared.Exclusions.IExclusionManager exclusionManager)
        {
            _config = config;

            UpdateConfiguration(config);

            // The handler is attached to the shared config object, so Dispose must be called to
            // detach it; until then the config keeps this instance alive and keeps updating it.
            config.ConfigChanged += OnConfigChanged;

            _exclusionManager = exclusionManager;

            _sampling = sampling;
        }

        /// <summary>
        /// Checks if the config keys that could change the analysis decision have any changes
        /// If they do, update the configuration
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changed keys are matched against the list by exact, case-sensitive comparison.
            if (e.ChangedValueKeys.Exists(s => Array.Exists(KeysThatCouldChangeAnalysisDecision, k => k == s)))
            {
                UpdateConfiguration(_config);
            }
        }


        private void UpdateConfiguration(IConfiguration config)
        {
            _protectEnabled = config.GetBoolValue("protect.enable");
            _assessEnabled = config.GetBoolValue("assess.enable");
            var inventoryEnabled = config.GetBoolValue("inventory.enable");

            // Sampling applies only while protect is off, e.g. assess on and protect off gives
            // true; with protect on every request skips sampling and goes on to the later checks.
            _useSamplingSettings = !_protectEnabled && (_assessEnabled || inventoryEnabled);

            _allModesOff = !(_protectEnabled || _assessEnabled || inventoryEnabled);
            if (_allModesOff)
            {
                _defaultCaptureDecision = NoAnalysisDecision;
            }
            else if (!_assessEnabled)
            {
                // With assess off, the second flag simply mirrors protect.
                _defaultCaptureDecision = new ResponseCaptureDecision(true, _protectEnabled, false);
            }
            else
            {
                var captureNonEssentialHeaders = config.GetBoolValue("assess.enable_scan_headers");

                // With assess on, the second flag is also set by assess.enable_scan_headers, e.g.
                // protect off and scan headers on gives (true, true, false).
                _defaultCaptureDecision = new ResponseCaptureDecision(true, _protectEnabled || captureNonEssentialHeaders, false);
            }
        }

        /// <summary>
        /// <see cref="IOwinRequestAnalysisDecider.Decide(IOwinRequest)"/>
        /// </summary>
        public ResponseCaptureDecision Decide(IOwinRequest httpRequest)
        {
            if (httpRequest == null)
            {
                return NoAnalysisDecision;
            }

            if (_allModesOff)
            {
                return NoAnalysisDecision;
            }

            if (_useSamplingSettings)
            {
                // A missing or non-numeric Content-length header leaves contentLength at 0,
                // because TryParse sets its out value to zero on failure.
                int.TryParse(httpRequest.Headers["Content-length"], out var contentLength);

                // A null query string is passed as empty, so the sampler always receives a string.
                if (!_sampling.ShouldRequestBeAnalyzed(httpRequest.Method, httpRequest.Path.Value, httpRequest.QueryString.Value ?? string.Empty, contentLength))
                {
                    return NoAnalysisDecision;
                }
            }

            // GET requests whose Accept values are all stylesheets, scripts or images are skipped
            // as static assets; a GET with no Accept header is not skipped.
            if (httpRequest.Method == "GET" && IsOnlySafeAcceptHeaders(httpRequest.Headers))
            {
                return NoAnalysisDecision;
            }

            if (IsPathIgnored(httpRequest.Path.Value))
            {
                return NoAnalysisDecision;
            }

            if (!ShouldCaptureBasedOnRequestContentType(httpRequest.ContentType))
            {
                // A skipped content type returns NoCaptureDecision, whose first flag stays set,
                // rather than NoAnalysisDecision.
                return NoCaptureDecision;
            }

            return _defaultCaptureDecision;
        }

        /// <summary>
        /// Returns true if there are Accept headers and all are text/css, text/javascript, or image/*
        /// </summary>
        private bool IsOnlySafeAcceptHeaders(IHeaderDictionary headerDictionary)
        {
            var commaSeparatedValues = headerDictionary.GetCommaSeparatedValues("Accept");
            var allAcceptTypes = commaSeparatedValues == null ? null : System.Linq.Enumerable.ToArray(commaSeparatedValues);

            if (allAcceptTypes == null || allAcceptTypes.Length == 0)
            {
                return false;
            }

            return Array.TrueForAll(allAcceptTypes, acceptType => (acceptType.Equals("text/css", StringComparison.OrdinalIgnoreCase) 
                || acceptType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase))
                || acceptType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
        }

        private static bool ShouldCaptureBasedOnRequestContentType(string contentType)
        {
            // Some requests don't have a content-type header, so capture those
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            // The value is lower-cased with the invariant culture so the ordinal checks below
            // ignore case; parameters are kept, so "text/html; charset=utf-8" fails the exact
            // match and reaches the final true.
            contentType = contentType.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            if (contentType.Equals("text/html", StringComparison.Ordinal))
            {
                return true;
            }

            if (contentType.StartsWith("image/", StringComparison.Ordinal))
            {
                return false;
            }

            // The suffix covers both text/javascript and application/javascript.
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

        private bool IsPathIgnored(string path)
        {
            // A path is ignored only when it is excluded in every enabled mode among assess and
            // protect, e.g. with both enabled, an assess-only exclusion gives false; with only
            // inventory enabled, nothing is ignored.
            if (!string.IsNullOrEmpty(path))
            {
                if (_assessEnabled && IsPathExcluded(path, LanlaTra.Product.Shared.Exclusions.ExclusionMode.Assess))
                {
                    if (_protectEnabled == false || (_protectEnabled == true && IsPathExcluded(path, LanlaTra.Product.Shared.Exclusions.ExclusionMode.Protect)))
                    {
                        Logger.Trace(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
                        return true;
                    }
                }

                // Mirrors the block above with the modes swapped, catching a protect exclusion
                // when assess is off.
                if (_protectEnabled == true && IsPathExcluded(path, LanlaTra.Product.Shared.Exclusions.ExclusionMode.Protect))
                {
                    if (_assessEnabled == false || IsPathExcluded(path, LanlaTra.Product.Shared.Exclusions.ExclusionMode.Assess))
                    {
                        Logger.Trace(() => $"ResponseData will not be collected for:{path} (matched exclusion)");
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Checks whether the path currently being requested is in the rule exclusion map.
        /// </summary>
        /// <param name="path"> The path to check.</param>
        /// <param name="mode">The mode to check.</param>
        /// <returns>True, if the path is excluded for this mode. False, otherwise.</returns>
        private bool IsPathExcluded(string path, LanlaTra.Product.Shared.Exclusions.ExclusionMode mode)
        {
            if (_exclusionManager == null)
                return false;

            // Only exclusions that apply to all rules for the mode count here, so the URL lookup
            // is skipped when there are none.
            if (!_exclusionManager.HasUrlExclusionsForAllRules(mode))
                return false;

            // Passes null as the second argument and discards the out value; only the boolean
            // result is used.
            return _exclusionManager.IsDisabledByUrl(mode, null, path, out _);
        }

        public void Dispose()
        {
            // Detaches the handler that the constructor attached.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
