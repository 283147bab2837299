/*
 * Decides for each request whether responses are analyzed at all, whether a response definition is
 * built and whether the body is captured. UpdateConfiguration turns protect, assess and inventory
 * settings into the last two flags and compiles an optional path-exclusion regex. Decide runs its
 * checks in a fixed order and returns a shared no-capture decision at the first one that fails;
 * only a request passing all of them gets the configured flags. The ignore-path list is static, so
 * paths added through AddIgnorePathUrl apply to every decider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using DalteNo.Wrappers;
using LanlaTra;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.WebModule
{
    public class ResponseCaptureDecider
    {
        private static List<string> _ignorePathUrls = new List<string>();

        /// <summary>
        /// The two shared decisions differ only in analyzeRequest: the first turns analysis off
        /// entirely, the second keeps it on but collects nothing.
        /// </summary>
        private static ResponseCaptureDecision _noAnalysisDecision = new ResponseCaptureDecision(
            analyzeRequest: false, createResponseDef: false, captureBody: false);

        private static ResponseCaptureDecision _noCaptureDecision = new ResponseCaptureDecision(
            analyzeRequest: true, createResponseDef: false, captureBody: false);

        private bool _usingIntegratedPipelineMode;
        private IFile _fileSystem;
        private Regex _requestPathWhitelist;

        private bool _shouldCreateResponseDef;
        private bool _shouldCaptureResponseBody;
        
        public ResponseCaptureDecider(Config config, bool usingIPM, IFile fileSystem)
        {
            _usingIntegratedPipelineMode = usingIPM;
            _fileSystem = fileSystem;
            UpdateConfiguration(config);
        }

        public void UpdateConfiguration(Config config)
        {
            var inDefendMode = config.GetBoolValue("protect.enable");

            var inAssessMode = config.GetBoolValue("assess.enable");
            var captureResponseForAssessment = inAssessMode && config.GetBoolValue("assess.enable_scan_response");
            var captureHeadersForAssessment = captureResponseForAssessment ||
                                              (inAssessMode && config.GetBoolValue("assess.enable_scan_headers"));

            // A response definition is needed for protect mode, inventory, or assess with response
            // or header scanning; the body is captured for assess response scanning, or in protect
            // mode when RaspManager asks for full responses.
            _shouldCreateResponseDef = (inDefendMode || config.GetBoolValue("inventory.enable") || captureHeadersForAssessment);

            if (_shouldCreateResponseDef)
            {
                _shouldCaptureResponseBody = captureResponseForAssessment || (inDefendMode && (RaspManager.Instance?.NeedsToAnalyzeFullResponses() ?? false));
            }

            var pathWhitelistValue = config.GetStringValue("agent.dotnet.web_module_whitelist");
            if (string.IsNullOrEmpty(pathWhitelistValue))
            {
                _requestPathWhitelist = null;
            }
            else
            {
                // An empty setting disables the exclusion regex; otherwise it is compiled once
                // here and reused for every request.
                _requestPathWhitelist = new Regex(pathWhitelistValue, RegexOptions.Compiled);
            }
        }

        public static void AddIgnorePathUrl(string path)
        {
            if (!_ignorePathUrls.Contains(path))
            {
                // The list is replaced by a new copy instead of modified in place, so a loop
                // already iterating the old list in DecideBasedOnUrlPath is not disturbed; paths
                // already present are not added again.
                _ignorePathUrls = new List<string>(_ignorePathUrls){path};
            }
        }

        public ResponseCaptureDecision Decide(HttpContextBase httpContext, bool _shouldAnalyzeRequest = true)
        {
            // A false flag, passed from AspnetRequestStart by the handler, turns analysis off
            // without inspecting the request.
            if (_shouldAnalyzeRequest == false)
            {
                return _noAnalysisDecision;
            }

            if (httpContext == null || httpContext.Request == null)
            {
                return _noCaptureDecision;
            }

            var request = httpContext.Request;

            if (!DecideBasedOnPipelineModeAndPath(request))
            {
                return _noCaptureDecision;
            }

            if (!DecideBasedOnContentType(request.ContentType))
            {
                return _noCaptureDecision;
            }

            if (!DecideBasedOnFilePath(request))
            {
                return _noCaptureDecision;
            }

            if (!DecideBasedOnUrlPath(request))
            {
                return _noCaptureDecision;
            }

            return new ResponseCaptureDecision(true, _shouldCreateResponseDef, _shouldCaptureResponseBody);
        }

        private static bool DecideBasedOnContentType(string contentType)
        {
            // Checks the request's content type after lowering its case: text/html always passes,
            // e.g. "Image/PNG" becomes "image/png" and is rejected, while "application/json"
            // passes.
            contentType = contentType.ToLower();

            // Always pass on text/html content type requests
            if (contentType == "text/html")
            {
                return true;
            }

            if (contentType.StartsWith("image/", StringComparison.Ordinal) ||
                contentType.EndsWith("/javascript", StringComparison.Ordinal) ||
                contentType.StartsWith("audio/", StringComparison.Ordinal) ||
                contentType.StartsWith("video/", StringComparison.Ordinal) ||
                contentType.StartsWith("font/", StringComparison.Ordinal) ||
                (contentType == "text/css") ||
                (contentType == "application/zip") ||
                (contentType == "application/pdf"))
            {
                return false;
            }

            return true;
        }

        private bool DecideBasedOnPipelineModeAndPath(HttpRequestBase request)
        {
            // Under the integrated pipeline path checks are skipped; otherwise the root path and
            // paths that map to no existing file are excluded.
            if (_usingIntegratedPipelineMode)
            {
                return true;
            }

            var filePath = request.Path;
            if (filePath == "/")
            {
                Logging.LogVerbose("ResponseData will not be collected for:{0} (root redirect under CPM)", request.Url);
                return false;
            }

            var physicalPath = request.MapPath(filePath);
            if (!_fileSystem.Exists(physicalPath))
            {
                Logging.LogVerbose("ResponseData will not be collected for:{0} (file DNE under CPM)", request.Url);
                return false;
            }

            return true;
        }

        private bool DecideBasedOnFilePath(HttpRequestBase request)
        {
            // The extension comparison is case-sensitive, so ".axd" is excluded but ".AXD" is not;
            // a path matching the configured regex is also excluded.
            if (Path.GetExtension(request.FilePath) == ".axd")
            {
                return false;
            }

            if (_requestPathWhitelist != null &&
                _requestPathWhitelist.IsMatch(request.FilePath))
            {
                Logging.LogVerbose("ResponseData will not be collected for:{0} (matched whitelist)", request.Url);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Skips requests whose path starts with one of the registered ignore paths.
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <returns></returns>
        private static bool DecideBasedOnUrlPath(HttpRequestBase httpRequest)
        {
            // Matching is a plain prefix test, so an ignore path "/health" also excludes
            // "/healthcheck"; null entries are skipped.
            if (_ignorePathUrls.Count > 0)
            {
                foreach (var url in _ignorePathUrls)
                {
                    if ((url != null) && httpRequest.Path.StartsWith(url))
                    {
                        Logging.LogVerbose("ResponseData will not be collected for IgnorePathUrls [{0}] for URL- {1}", url, httpRequest.Path);
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
