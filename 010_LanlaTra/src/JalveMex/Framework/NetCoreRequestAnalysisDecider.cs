/*
 * Decides for each HTTP request whether and how it is analyzed, and returns one of a few
 * ResponseCaptureDecision values built from three flags. Protect, assess and inventory settings
 * are read into fields at construction and read again whenever a relevant configuration key
 * changes. Decide applies, in order, sampling, GET static-file and Accept checks, URL exclusions
 * and content-type checks, and the first check that rules the request out decides the result. Any
 * exception while deciding yields the no-analysis decision, and Dispose detaches the configuration
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Sampling;
using LanlaTra.Product.Shared.Exclusions;
using JalveMex.Framework.StaticFile;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using NLog;

namespace JalveMex.Framework
{
    public class
        NetCoreRequestAnalysisDecider : INetCoreRequestAnalysisDecider, IDisposable
    {
        private static readonly ILogger Logger =
            NLogManager.CreateLogger(nameof(NetCoreRequestAnalysisDecider));

        /// <summary>
        /// All three flags cleared; returned whenever a request is not to be analyzed at all,
        /// including on a null request or an exception.
        /// </summary>
        private static readonly ResponseCaptureDecision NoAnalysisDecision =
            new ResponseCaptureDecision(false, false, false);

        /// <summary>
        /// First flag set and the other two cleared; returned for requests whose content type rules
        /// out capture.
        /// </summary>
        private static readonly ResponseCaptureDecision NoCaptureDecision =
            new ResponseCaptureDecision(true, false, false);

        private readonly ITelrarioStaticFileHandler _staticFileHandler;
        private readonly RequestSampling _sampling;
        private readonly IExclusionManager _exclusionManager;
        private readonly IConfiguration _config;

        private bool _assessEnabled;
        private bool _protectEnabled;
        private bool _allModesOff;
        /// <summary>
        /// True only when protect is off and assess or inventory is on; only then may the sampler
        /// skip a request.
        /// </summary>
        private bool _useSamplingSettings;

        // Default decisions
        private ResponseCaptureDecision _defaultCaptureDecision =
            NoAnalysisDecision;

        /// <summary>
        /// Same first two flags as the default decision, but with the third flag always false;
        /// Decide uses it for gRPC requests.
        /// </summary>
        private ResponseCaptureDecision
            _defaultCaptureDecisionCaptureResponseBodyDisabled =
                NoAnalysisDecision;

        #region Config keys
        /// <summary>
        /// Only a change to one of these keys makes OnConfigChanged reload the settings.
        /// </summary>
        private readonly string[] _keysThatCouldChangeAnalysisDecision =
        {
            "protect.enable",
            "assess.enable",
            "inventory.enable",
            "agent.dotnet.web_module_allowlist",
            "assess.enable_scan_headers",
            "assess.enable_scan_response",
        };
        #endregion

        public NetCoreRequestAnalysisDecider(
            IConfiguration config,
            RequestSampling sampling,
            ITelrarioStaticFileHandler staticFileHandler,
            IExclusionManager exclusionManager)
        {
            _config = config;
            _staticFileHandler = staticFileHandler;
            _sampling = sampling;
            _exclusionManager = exclusionManager;

            // The fields are computed before subscribing, so Decide has settings from the first
            // request onward.
            UpdateConfiguration(config);
            config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(
            object sender,
            ConfigValuesChangedEventArgs e)
        {
            // Keys are compared with ordinal ==, so a changed key must match an entry exactly;
            // otherwise the stored settings stay as they are.
            if (
                !e.ChangedValueKeys.Exists(
                    s => Array.Exists(
                        _keysThatCouldChangeAnalysisDecision,
                        k => k == s)))
            {
                return;
            }

            UpdateConfiguration(_config);
        }

        private void UpdateConfiguration(IConfiguration config)
        {
            _protectEnabled =
                config.GetBoolValue("protect.enable");
            _assessEnabled =
                config.GetBoolValue("assess.enable");

            var inventoryMode =
                config.GetBoolValue("inventory.enable");

            _useSamplingSettings =
                (!_protectEnabled && (_assessEnabled || inventoryMode));

            _allModesOff =
                !(_protectEnabled || _assessEnabled || inventoryMode);

            // With every mode off, Decide returns the no-analysis decision before reading any
            // default decision, so the capture flags below are not computed.
            if (_allModesOff)
            {
                _defaultCaptureDecision = NoAnalysisDecision;

                return;
            }

            var scanResponse = _assessEnabled &&
                               config.GetBoolValue(
                                   "assess.enable_scan_response");

            // Parsed as scanResponse || (_assessEnabled && enable_scan_headers): response scanning
            // implies capture, and header scanning counts only while assess is on.
            var captureResponse =
                scanResponse ||
                _assessEnabled &&
                config.GetBoolValue(
                    "assess.enable_scan_headers");

            // Example: protect off, assess on, scan_headers on and scan_response off give
            // scanResponse false, captureResponse true and firewall true, so the default decision
            // is (true, true, false), and sampling applies.
            var firewall = _protectEnabled || captureResponse;

            _defaultCaptureDecision =
                new ResponseCaptureDecision(
                    true,
                    firewall,
                    scanResponse);

            // Uses the same second flag as the default decision, so gRPC requests keep the
            // firewall setting but never the third flag.
            _defaultCaptureDecisionCaptureResponseBodyDisabled =
                new ResponseCaptureDecision(
                    true,
                    firewall,
                    false);
        }

        /// <summary>
        /// A null request, or all modes off, returns no analysis without reading the request.
        /// Otherwise the checks below run in order, and the first check that rejects the request
        /// decides the result.
        /// </summary>
        public ResponseCaptureDecision Decide(
            HttpRequest httpRequest)
        {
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
                if (_useSamplingSettings)
                {
                    // A missing query string is passed as empty and a missing Content-Length as 0;
                    // a request the sampler rejects is not analyzed.
                    if (!_sampling.ShouldRequestBeAnalyzed(
                        httpRequest.Method,
                        httpRequest.Path,
                        httpRequest.QueryString.Value ??
                        string.Empty,
                        (int) httpRequest.ContentLength.GetValueOrDefault()
                    ))
                    {
                        return NoAnalysisDecision;
                    }
                }

                // Do not analyze files that exist on disk for GET requests. Analyze
                // other methods that may generate a response from files.
                if (httpRequest.Method == "GET")
                {
                    if (_staticFileHandler.IsStaticFile(httpRequest))
                    {
                        return NoAnalysisDecision;
                    }

                    // A GET whose Accept header lists only stylesheets, scripts or images is not
                    // analyzed.
                    if (IsOnlySafeAcceptHeaders(
                            httpRequest
                               .Headers))
                    {
                        return NoAnalysisDecision;
                    }
                }

                // Exclusions apply to all methods, not just GET, and are checked after the
                // static-file and Accept tests.
                if (IsPathIgnored(httpRequest.Path))
                {
                    return NoAnalysisDecision;
                }

                // Order matters: a content type that rules out capture returns NoCaptureDecision
                // before the gRPC check is reached.
                if (
                    !ShouldCaptureBasedOnRequestContentType(
                        httpRequest.ContentType))
                {
                    return NoCaptureDecision;
                }

                if (
                    !ShouldCaptureResponseBasedOnRequestContentType(
                        httpRequest.ContentType))
                {
                    // Only an application/grpc request content type reaches this branch.
                    return _defaultCaptureDecisionCaptureResponseBodyDisabled;
                }

                return _defaultCaptureDecision;
            }
            catch (Exception e)
            {
                Logger.Warn(
                    e,
                    "An exception was thrown when deciding on request analysis, no analysis will be preformed on this request.");

                return NoAnalysisDecision;
            }
        }

        /// <summary>
        /// Returns true only when every Accept entry is text/css or text/javascript in any case, or
        /// starts with image/ compared case-sensitively. A missing or empty header returns false,
        /// so that request is still analyzed. Example: "image/png,image/webp" gives two entries
        /// that both start with image/, so the result is true.
        /// </summary>
        private bool IsOnlySafeAcceptHeaders(
            IHeaderDictionary headerDictionary)
        {
            var acceptHeader = headerDictionary.GetCommaSeparatedValues(
                HeaderNames.Accept);
            switch (acceptHeader)
            {
                case null:
                case { Length: 0 }:
                    return false;
            }

            var acceptTypes = acceptHeader;
            // Accept types we wish to exclude from analysis.
            // Headers that we receive in netcore are sent as multiple headers with
            // a column as a delemitator. So text/css,*/*;q=0.1 actually yields
            // text/css as well as */*.
            return Array.TrueForAll(
                acceptTypes,
                acceptType =>
                    acceptType.Equals("text/css", StringComparison.OrdinalIgnoreCase) ||
                    acceptType.Equals("text/javascript", StringComparison.OrdinalIgnoreCase) ||
                    acceptType.StartsWith("image/", StringComparison.Ordinal));
        }

        /// <summary>
        /// Lowercases with the invariant culture and then compares ordinally, so matching ignores
        /// case. Images, audio, video, fonts, anything ending in /javascript, text/css,
        /// application/zip and application/pdf return false; everything else, including null or
        /// empty, returns true. Comparisons are exact, so "text/css; charset=utf-8" is not equal to
        /// text/css and falls through to true, while "application/javascript" is caught by the
        /// suffix check.
        /// </summary>
        private static bool ShouldCaptureBasedOnRequestContentType(
            string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            contentType =
                contentType.ToLower(
                    CultureInfo.InvariantCulture);
            if (contentType.Equals(
                "text/html",
                StringComparison.Ordinal))
            {
                return true;
            }

            if (
                contentType.StartsWith(
                    "image/",
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (
                contentType.EndsWith(
                    "/javascript",
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (
                contentType.StartsWith(
                    "audio/",
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (
                contentType.StartsWith(
                    "video/",
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (
                contentType.StartsWith(
                    "font/",
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (contentType == "text/css")
            {
                return false;
            }

            if (contentType == "application/zip")
            {
                return false;
            }

            if (contentType == "application/pdf")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only an exact application/grpc, in any case, returns false. A value such as
        /// application/grpc+proto or one with parameters returns true, as do null and empty.
        /// </summary>
        private static bool ShouldCaptureResponseBasedOnRequestContentType(
            string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            contentType =
                contentType.ToLower(
                    CultureInfo.InvariantCulture);
            if (contentType == "application/grpc")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A path is ignored only when it is excluded for every enabled mode among assess and
        /// protect. Example: with both modes on, an assess-only exclusion returns false; with only
        /// protect on, a protect exclusion returns true. With neither mode on, or with an empty
        /// path, the result is false.
        /// </summary>
        private bool IsPathIgnored(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (_assessEnabled && IsPathExcluded(
                    path,
                    ExclusionMode.Assess))
                {
                    if (!_protectEnabled || IsPathExcluded(
                        path,
                        ExclusionMode.Protect))
                    {
                        Logger.Trace(
                            () =>
                                $"ResponseData will not be collected for:{path} (matched exclusion)");

                        return true;
                    }
                }

                // Mirrors the block above, but it can only return true when assess is off, because
                // the both-excluded case has already returned.
                if (_protectEnabled && IsPathExcluded(
                    path,
                    ExclusionMode.Protect))
                {
                    if (!_assessEnabled ||
                        IsPathExcluded(
                            path,
                            ExclusionMode.Assess))
                    {
                        Logger.Trace(
                            () =>
                                $"ResponseData will not be collected for:{path} (matched exclusion)");

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With no manager, or no URL exclusions for the mode, the path counts as not excluded.
        /// Otherwise IsDisabledByUrl decides, with null passed as its second argument and its out
        /// value discarded.
        /// </summary>
        private bool IsPathExcluded(
            string path,
            ExclusionMode mode)
        {
            if (_exclusionManager == null)
            {
                return false;
            }

            if (!_exclusionManager.HasUrlExclusionsForAllRules(mode))
            {
                return false;
            }

            return _exclusionManager.IsDisabledByUrl(
                mode,
                null,
                path,
                out _);
        }

        public void Dispose()
        {
            // Detaches from configuration changes, so the settings are no longer reloaded after
            // disposal.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
